using System.Runtime.InteropServices;
using SF2.Core.Data.MapSetups;
using SF2.Core.Field.Events;
using SF2.Core.Script;
using SF2.Import.Script;

namespace SF2.Import.MapSetups;

/// <summary>The importer step lifting the map-event data of a ROM into a
/// <see cref="MapEventLibrary"/>: the setup tables plus the handler programs, with the scripts and
/// actscripts they reference decoded alongside; <see cref="Decode"/> keeps every intermediate.</summary>
public static class MapEventsImporter
{
    /// <summary>Imports the map-event library of the whole game.</summary>
    public static MapEventLibrary Import(RomImage rom)
    {
        // The setup tables are decoded here and then imported with no map filter, so every map is
        // included.
        ArgumentNullException.ThrowIfNull(rom);
        return Import(rom, MapSetupTablesImporter.Import(rom));
    }

    /// <summary>
    /// Imports a library from an already-decoded setup table set, optionally restricted to the
    /// given maps.
    /// </summary>
    public static MapEventLibrary Import(RomImage rom, DecodedMapSetupTables setups, IReadOnlyCollection<int>? maps = null)
        => Decode(rom, setups, maps).Library;

    /// <summary>
    /// Decodes the handler programs of the selected maps, the scripts they reference (each named
    /// <c>mapScript&lt;id&gt;</c> after its label), and the actscripts, returning the library together with
    /// every intermediate.
    /// </summary>
    public static DecodedMapEvents Decode(RomImage rom, DecodedMapSetupTables all, IReadOnlyCollection<int>? maps)
    {
        ArgumentNullException.ThrowIfNull(rom);
        ArgumentNullException.ThrowIfNull(all);
        // Only the tables, rows and handler addresses are narrowed to the selected maps. Actscript
        // and walk-path addresses stay those of the whole game.
        DecodedMapSetupTables selected = Selected(all, maps);

        Dictionary<uint, ScriptLabel> labelAt = [];
        // Each distinct script address gets one label, numbered by first request: addresses
        // 0x1000, 0x2000, 0x1000 yield ids 0, 1, 0. Ids therefore follow the order in which
        // handler decoding first references each script.
        ScriptLabel LabelAt(uint address)
        {
            if (!labelAt.TryGetValue(address, out ScriptLabel label))
            {
                label = new(labelAt.Count);
                labelAt[address] = label;
            }
            return label;
        }

        // The handler programs of the selected maps; every script address they reference gets a label.
        DecodedMapEventHandlerPrograms handlers = MapSetupHandlerPrograms.Import(rom, selected, LabelAt);
        // Every referenced script is decoded under a name derived from its label id.
        List<(string Name, uint Address)> sources = [.. labelAt
            .OrderBy(pair => pair.Value.Id)
            .Select(pair => ($"mapScript{pair.Value.Id}", pair.Key))];
        // Sources are ordered by label id, so the names run mapScript0, mapScript1 and so on in
        // first-reference order.
        DecodedScripts scripts = new ScriptDecoder(rom).Decode(sources);
        // Every address here already has a label, so LabelAt only looks up and creates none. The
        // indexer throws if the decoder produced no entry under a source's name.
        Dictionary<ScriptLabel, ScriptLabel> entries = sources.ToDictionary(s => LabelAt(s.Address), s => scripts.Set.Entries[s.Name]);
        // The actscripts are decoded over the scripts and every declared actscript address.
        DecodedActscripts actscripts = new ActscriptDecoder(rom).Decode(scripts, all.ActscriptAddresses.Values);
        MapEventLibrary library = new(
            selected.Tables,
            handlers.Programs,
            scripts.Set,
            label => entries[label],
            actscripts.Library,
            actscripts.PointerAt);
        return new(library, selected, handlers, scripts, actscripts);
    }

    private static DecodedMapSetupTables Selected(DecodedMapSetupTables all, IReadOnlyCollection<int>? maps)
    {
        // With no filter the same instance is returned untouched. An empty collection selects no
        // maps, and ids with no matching group match nothing.
        if (maps is null) return all;
        var wanted = maps.ToHashSet();
        MapSetupTables tables = new([.. all.Tables.Maps.Where(group => wanted.Contains(group.Map))]);
        // The handlers reachable from a selected map only.
        HashSet<int> handlers = [];
        foreach (MapSetupGroup group in tables.Maps)
        {
            Collect(group.Default, handlers);
            foreach (FlaggedMapSetup variant in group.Variants) Collect(variant.Setup, handlers);
        }
        return new(
            tables,
            ImmutableCollectionsMarshal.AsImmutableArray(all.Rows.Where(row => wanted.Contains(row.Map)).ToArray()),
            all.HandlerAddresses.Where(pair => handlers.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value),
            all.ActscriptAddresses,
            all.WalkPathAddresses);
    }

    private static void Collect(MapSetup setup, HashSet<int> handlers)
    {
        // Missing event sections are skipped. For area descriptions, only actions that run a
        // handler add one.
        handlers.Add(setup.InitFunction.Id);
        var entities = setup.EntityEvents;
        if (entities is not null)
        {
            handlers.Add(entities.Default.Handler.Id);
            foreach (MapSetupEntityEvent entry in entities.Entries) handlers.Add(entry.Handler.Id);
        }
        var zones = setup.ZoneEvents;
        if (zones is not null)
        {
            handlers.Add(zones.Default.Id);
            foreach (MapSetupZoneEvent zone in zones.Entries) handlers.Add(zone.Handler.Id);
        }
        var items = setup.ItemEvents;
        if (items is not null)
        {
            handlers.Add(items.Default.Id);
            foreach (MapSetupItemEvent item in items.Entries) handlers.Add(item.Handler.Id);
        }
        var areas = setup.AreaDescriptions;
        if (areas is not null)
            foreach (MapSetupAreaDescription area in areas.Entries)
                if (area.Action is RunsAreaDescriptionHandler runs) handlers.Add(runs.Handler.Id);
    }
}

/// <summary>Every intermediate of <see cref="MapEventsImporter.Decode"/>: the library plus the decoded
/// sections it was bound over.</summary>
public sealed record DecodedMapEvents(MapEventLibrary Library, DecodedMapSetupTables Setups, DecodedMapEventHandlerPrograms Handlers, DecodedScripts Scripts, DecodedActscripts Actscripts);

/// <summary>A map-event routine section's source bytes and their ROM location.</summary>
public sealed record MapSetupRegion(uint Address, byte[] Bytes);
