/*
 * Rebuilds the exact bytes of decoded map setups as a sorted list of regions, each keyed by the
 * address the decoder read it from. Encode writes the row list first. It then pairs each row's
 * addresses with its semantic group and hands each default and variant setup to AddVariant, which
 * emits the setup's pointer table and every table it points at. Handlers, actscripts and walk
 * paths are written as addresses or signed word offsets, looked up by id in the decoded address
 * maps. Every region passes through Regions, so setups that share a table yield it once, and
 * conflicting bytes at one address throw.
 */
using System.Collections.Immutable;
using SF2.Core.Data.MapSetups;
using SF2.Core.Script;

namespace SF2.Import.MapSetups;

/// <summary>
///     Encodes decoded setup tables back into the bytes they came from, without inventing a single one of them. Each
///     table is one region, keyed by the address it already lives at, and reproduces its bytes exactly. The rows, the
///     pointer tables and the tables' own bytes were all decoded, so nothing about the layout is guessed or moved.
///     Equal regions compose; two that agree exactly are one region.
/// </summary>
public static class MapSetupTablesEncoder
{
    /// <summary>
    ///     Every region the decoded tables are made of. That is the rows, and then everything behind each one.
    /// </summary>
    public static ImmutableArray<MapSetupRegion> Encode(DecodedMapSetupTables decoded)
    {
        var regions = new Regions();
        var rows = new Buffer();

        // Each row is a map word, the default pointer, then one flag word and pointer per variant,
        // closed by 0xFFFD. For example, a map with one variant takes 2 + 4 + 2 + 4 + 2 = 14
        // bytes. A final 0xFFFF closes the whole list.
        foreach (MapSetupRowAddresses row in decoded.Rows)
        {
            rows.U16(row.Map);
            rows.U32(row.Default.PointerTable);
            foreach (FlaggedMapSetupAddresses variant in row.Variants)
            {
                rows.U16(variant.Flag);
                rows.U32(variant.Setup.PointerTable);
            }

            rows.U16(0xFFFD);
        }

        rows.U16(0xFFFF);
        // The row list is always placed at the fixed address 0x4F6E2, whatever the rows hold.
        regions.Add(0x4F6E2u, rows.ToArray());

        for (var index = 0; index < decoded.Rows.Length; index++)
        {
            MapSetupRowAddresses row = decoded.Rows[index];
            // Rows and Tables.Maps are paired by position, and so are their variants, so both must
            // list the same setups in the same order.
            MapSetupGroup group = decoded.Tables.Maps[index];

            AddVariant(regions, decoded, group.Default, row.Default);
            for (var variant = 0; variant < group.Variants.Length; variant++)
            {
                AddVariant(regions, decoded, group.Variants[variant].Setup, row.Variants[variant].Setup);
            }
        }

        return regions.ToImmutable();
    }

    private static void AddVariant(Regions regions, DecodedMapSetupTables decoded, MapSetup setup,
        MapSetupVariantAddresses addresses)
    {
        // The pointer table is six big-endian longs, 24 bytes, in this fixed order.
        var pointers = new Buffer();
        pointers.U32(addresses.Entities);
        pointers.U32(addresses.EntityEvents);
        pointers.U32(addresses.ZoneEvents);
        pointers.U32(addresses.AreaDescriptions);
        pointers.U32(addresses.ItemEvents);
        pointers.U32(addresses.InitFunction);
        regions.Add(addresses.PointerTable, pointers.ToArray());

        // An entity table is always written, even an empty one, which is just its 0xFFFF
        // terminator.
        regions.Add(addresses.Entities, Entities(decoded, setup.Entities));

        // A missing event table still fills its address, with the lone word that Table produces.
        regions.Add(addresses.EntityEvents,
            Table(setup.EntityEvents is null ? null : EntityEvents(decoded, setup.EntityEvents, addresses.EntityEvents)));
        regions.Add(addresses.ZoneEvents,
            Table(setup.ZoneEvents is null ? null : ZoneEvents(decoded, setup.ZoneEvents, addresses.ZoneEvents)));
        regions.Add(addresses.ItemEvents,
            Table(setup.ItemEvents is null ? null : ItemEvents(decoded, setup.ItemEvents, addresses.ItemEvents)));

        // Without descriptions, AreaDescriptionTable is not used, even when it is set.
        if (setup.AreaDescriptions is null)
        {
            var unmarked = new Buffer();
            unmarked.U16(0x4E75);
            regions.Add(addresses.AreaDescriptions, unmarked.ToArray());
        }
        else
        {
            // With descriptions, two regions are needed: the code at AreaDescriptions and the data
            // table it refers to. A missing table address is an error here.
            var table = addresses.AreaDescriptionTable
                        ?? throw new InvalidOperationException(
                            $"map setup at 0x{addresses.PointerTable:X} has descriptions but no table address.");

            regions.Add(addresses.AreaDescriptions,
                AreaDescriptionCode(setup.AreaDescriptions.BaseText, addresses.AreaDescriptions, table));
            regions.Add(table, AreaDescriptions(decoded, setup.AreaDescriptions, table));
        }
    }

    /// <summary>
    ///     A table's bytes, or a lone return word where the setup has no such table.
    /// </summary>
    private static byte[] Table(byte[]? bytes)
    {
        if (bytes is not null)
        {
            return bytes;
        }

        var unmarked = new Buffer();
        unmarked.U16(0x4E75);
        return unmarked.ToArray();
    }

    private static byte[] Entities(DecodedMapSetupTables decoded, ImmutableArray<MapEntity> entities)
    {
        var buffer = new Buffer();
        foreach (MapEntity entity in entities)
        {
            buffer.U8(entity.X);
            buffer.U8(entity.Y);
            buffer.U8(entity.Facing);
            buffer.U8(entity.Mapsprite);
            // The behaviour long takes one of three forms. An actscript is just its address. A
            // random walk is 0xFF in the top byte, then origin X, origin Y and range, one byte
            // each; origin 5, 7 and range 3 give 0xFF050703. A walk path ORs the tag's byte into
            // bits 24–31 of the path address.
            uint behaviour = entity.Behavior switch
            {
                RunsActscript runs => Address(decoded.ActscriptAddresses, runs.Actscript.Id, "actscript"),
                RandomWalk random => 0xFF000000u | ((uint)(random.OriginX & 0xFF) << 16) |
                                     ((uint)(random.OriginY & 0xFF) << 8) | (uint)(random.Range & 0xFF),
                WalksPath walks => ((uint)(walks.Tag & 0xFF) << 24) | Address(decoded.WalkPathAddresses, walks.Path.Id,
                    "walk path"),
                _ => throw new ArgumentException("unknown entity behaviour " + entity.Behavior.GetType().Name)
            };

            buffer.U32(behaviour);
        }

        // Each entity takes 8 bytes, and 0xFFFF ends the list.
        buffer.U16(0xFFFF);
        return buffer.ToArray();
    }

    /// <summary>
    ///     Each word is stored as the handler's distance from the start of its table.
    /// </summary>
    private static byte[] EntityEvents(DecodedMapSetupTables decoded, EntityEventTable table, uint address)
    {
        // Entries are 4 bytes each. There is no separate terminator: the default entry, marked by
        // entity byte 253, ends the table.
        var buffer = new Buffer();
        foreach (MapSetupEntityEvent entity in table.Entries)
        {
            buffer.U8(entity.Entity);
            buffer.U8(entity.Options.ToByte());
            buffer.U16(Offset(decoded, address, entity.Handler));
        }

        buffer.U8(253);
        buffer.U8(table.Default.Options.ToByte());
        buffer.U16(Offset(decoded, address, table.Default.Handler));
        return buffer.ToArray();
    }

    private static byte[] ZoneEvents(DecodedMapSetupTables decoded, ZoneEventTable table, uint address)
    {
        var buffer = new Buffer();
        foreach (MapSetupZoneEvent zone in table.Entries)
        {
            // A null X or Y is written as 0xFF.
            buffer.U8(zone.X ?? 0xFF);
            buffer.U8(zone.Y ?? 0xFF);
            buffer.U16(Offset(decoded, address, zone.Handler));
        }

        // The closing entry keeps the 4-byte layout: marker 253, a zero byte, then the default
        // handler's offset.
        buffer.U8(253);
        buffer.U8(0);
        buffer.U16(Offset(decoded, address, table.Default));
        return buffer.ToArray();
    }

    private static byte[] ItemEvents(DecodedMapSetupTables decoded, ItemEventTable table, uint address)
    {
        var buffer = new Buffer();
        foreach (MapSetupItemEvent item in table.Entries)
        {
            // A null X, Y or facing is written as 0xFF.
            buffer.U8(item.X ?? 0xFF);
            buffer.U8(item.Y ?? 0xFF);
            buffer.U8(item.Facing ?? 0xFF);
            buffer.U8(item.Item);
            buffer.U16(Offset(decoded, address, item.Handler));
        }

        // The closing entry pads with three zero bytes, so it stays the same 6 bytes as an item
        // entry.
        buffer.U8(253);
        buffer.U8(0);
        buffer.U8(0);
        buffer.U8(0);
        buffer.U16(Offset(decoded, address, table.Default));
        return buffer.ToArray();
    }

    /// <summary>
    ///     The code that loads the setup's base text and the displacement to its own table, then jumps on to the
    ///     shared description routine.
    /// </summary>
    private static byte[] AreaDescriptionCode(int baseText, uint code, uint table)
    {
        // The code is 14 bytes. It is 0x363C with the base text, 0x41FA with a displacement word,
        // 0x4E71, then 0x4EF9 with the absolute long 0x00047722.
        var buffer = new Buffer();
        buffer.U16(0x363C);
        buffer.U16(baseText);
        buffer.U16(0x41FA);
        // The displacement is measured from code + 6, the address of the displacement word itself.
        // For example, code 0x1000 and table 0x1040 give 0x003A. A table before the code wraps
        // through the casts to a negative word.
        buffer.U16((ushort)(short)(table - (code + 6)));
        buffer.U16(0x4E71);
        buffer.U16(0x4EF9);
        buffer.U32(0x00047722);
        return buffer.ToArray();
    }

    private static byte[] AreaDescriptions(DecodedMapSetupTables decoded, AreaDescriptionSection section,
        uint address)
    {
        var buffer = new Buffer();
        foreach (MapSetupAreaDescription description in section.Entries)
        {
            // X goes in the high byte and Y in the low byte, so X 4 and Y 9 give 0x0409.
            buffer.U16(((description.X & 0xFF) << 8) | (description.Y & 0xFF));
            buffer.U8(description.Mode);

            // Both actions make a 6-byte entry. Action 0 is followed by the kind and index bytes,
            // and action 1 by a handler offset word.
            switch (description.Action)
            {
                case InvestigatedArea investigated:
                    buffer.U8(0);
                    buffer.U8(investigated.InvestigationKind);
                    buffer.U8(investigated.DescriptionIndex);
                    break;
                case RunsAreaDescriptionHandler handler:
                    buffer.U8(1);
                    buffer.U16(Offset(decoded, address, handler.Handler));
                    break;
                default:
                    throw new ArgumentException("unknown area-description action " + description.Action.GetType()
                        .Name);
            }
        }

        // 0xFD00 ends the description table.
        buffer.U16(0xFD00);
        return buffer.ToArray();
    }

    /// <summary>
    /// Returns the handler's address minus the table's start, as a signed word. For example, table
    /// 0x20000 and handler 0x1FF00 give -0x100, stored as 0xFF00. A distance outside -32768 to
    /// 32767 throws.
    /// </summary>
    private static ushort Offset(DecodedMapSetupTables decoded, uint table, MapEventHandlerRef handler)
    {
        var target = Address(decoded.HandlerAddresses, handler.Id, "handler");
        var distance = (long)target - table;
        return distance is < short.MinValue or > short.MaxValue
            ? throw new InvalidOperationException($"handler 0x{target:X} is not within a word of its table 0x{table:X}.")
            : unchecked((ushort)(short)distance);
    }

    /// <summary>
    /// The exception names the kind of item and the id that has no decoded address.
    /// </summary>
    private static uint Address(IReadOnlyDictionary<int, uint> addresses, int id, string what) =>
        addresses.TryGetValue(id, out var address)
            ? address
            : throw new ArgumentException($"the decoded data has no address for {what} {id}.");

    /// <summary>
    /// Writes values big-endian. U8 and U16 keep only the low 8 or 16 bits of their value.
    /// </summary>
    private sealed class Buffer
    {
        private readonly List<byte> _bytes = [];

        public void U8(int value) => _bytes.Add((byte)value);

        public void U16(int value)
        {
            _bytes.Add((byte)(value >> 8));
            _bytes.Add((byte)value);
        }

        public void U32(uint value)
        {
            _bytes.Add((byte)(value >> 24));
            _bytes.Add((byte)(value >> 16));
            _bytes.Add((byte)(value >> 8));
            _bytes.Add((byte)value);
        }

        public byte[] ToArray() => [.. _bytes];
    }

    private sealed class Regions
    {
        /// <summary>
        /// The sorted map makes ToImmutable list the regions in ascending address order.
        /// </summary>
        private readonly SortedDictionary<uint, byte[]> _regions = new();

        public void Add(uint address, byte[] bytes)
        {
            // Adding the same address twice is harmless when the bytes match exactly. A shared
            // table is therefore emitted once, and a mismatch throws.
            if (_regions.TryGetValue(address, out var existing))
            {
                if (!existing.AsSpan().SequenceEqual(bytes))
                {
                    throw new InvalidOperationException(
                        $"map setup encoding disagrees with itself at 0x{address:X}.");
                }
            }
            else
            {
                _regions[address] = bytes;
            }
        }

        public ImmutableArray<MapSetupRegion> ToImmutable() => _regions
            .Select(pair => new MapSetupRegion(pair.Key, pair.Value))
            .ToArray()
            .ToImmutableArray();
    }
}
