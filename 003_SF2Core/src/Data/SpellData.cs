using System.Collections.Immutable;

namespace SF2.Core.Data;

public sealed record SpellAreaShape(ImmutableArray<(sbyte DeltaX, sbyte DeltaY)> Offsets);

/// <summary>
/// Keys both lookups by the whole raw byte, level bits included, so 0x05 and 0x45 are separate keys
/// even though both have Index 5.
/// </summary>
public sealed class SpellData
{
    public const int SearchedRecordCount = 100;
    private readonly Dictionary<byte, SpellDefinition> _byEntry = new();
    private readonly Dictionary<byte, SpellDefinition> _overrunByEntry = new();

    public SpellData(ImmutableArray<SpellDefinition> definitions,
                     ImmutableArray<SpellDefinition> overrunRecords,
                     ImmutableArray<string> names,
                     ImmutableArray<SpellElement> elements,
                     ImmutableArray<SpellAreaShape> areaShapes)
    {
        Definitions = definitions;
        OverrunRecords = overrunRecords;
        Names = names;
        Elements = elements;
        AreaShapes = areaShapes;

        // The first record for an entry wins within each lookup.
        foreach (var d in definitions)
            _byEntry.TryAdd(d.Entry.Raw, d);
        // Kept apart from _byEntry so a defined record always wins over an overrun record with the
        // same byte, in both Find and FindForTargetPriority.
        foreach (var d in overrunRecords)
            _overrunByEntry.TryAdd(d.Entry.Raw, d);
    }

    public ImmutableArray<SpellDefinition> Definitions { get; }
    public ImmutableArray<SpellDefinition> OverrunRecords { get; }
    /// <summary>
    /// Builds a new array on each read, in record order, keeping duplicate bytes that the overrun
    /// lookup drops.
    /// </summary>
    public ImmutableArray<byte> OverrunEntryBytes
        => OverrunRecords.Select(r => r.Entry.Raw).ToArray().ToImmutableArray();
    public ImmutableArray<string> Names { get; }
    public ImmutableArray<SpellElement> Elements { get; }
    public ImmutableArray<SpellAreaShape> AreaShapes { get; }

    public SpellDefinition Find(SpellEntry entry)
    {
        if (_byEntry.TryGetValue(entry.Raw, out var d))
            return d;

        // An undefined entry that matches a record past the table's end would
        // be read as a definition by the ROM's search; that case is not
        // supported. Entries with no match anywhere fall back to
        // table_SpellDefinitions[0].
        if (_overrunByEntry.ContainsKey(entry.Raw))
            throw new NotSupportedException(
                $"Spell entry 0x{entry.Raw:X2} is not defined, but matches a record past the end of "
                + "table_SpellDefinitions that the ROM's search would read as a definition.");

        // Needs at least one definition; an empty Definitions throws here instead of falling back.
        return Definitions[0];
    }

    /// <summary>Resolves an entry for target selection: a defined record
    /// first, then a record past the table's end, and otherwise
    /// table_SpellDefinitions[0].</summary>
    public SpellDefinition FindForTargetPriority(SpellEntry entry)
    {
        if (_byEntry.TryGetValue(entry.Raw, out var defined))
            return defined;
        if (_overrunByEntry.TryGetValue(entry.Raw, out var overrun))
            return overrun;
        return Definitions[0];
    }

    public bool IsDefined(SpellEntry entry) => _byEntry.ContainsKey(entry.Raw);
    public string NameOf(int spellIndex) => Names[spellIndex];
    public SpellElement ElementOf(int spellIndex) => Elements[spellIndex];
}
