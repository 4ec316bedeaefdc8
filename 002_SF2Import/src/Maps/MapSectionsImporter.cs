using System.Collections.Immutable;
using SF2.Core.Data.Maps;
using SF2.Core.Field;
using SF2.Core.Sound;
using SF2.Import.Graphics;

namespace SF2.Import.Maps;

public static class MapSectionsImporter
{
    // MapAreaDefinition, as lea3AreaDefinition and ExecuteMapEvents walk it.
    public const int AreaSize = 30;
    /// <summary>
    /// The last byte of the 30-byte record: bytes 0-23 are twelve words, bytes 24-28 five single
    /// bytes.
    /// </summary>
    public const int AreaMusicOffset = 29;

    // A step and roof event: one tile copied from a map VRAM layer to a frame
    // or plane buffer (gameinput.asm:214-229, set_roof_visible:236-251).
    public const int BlockCopySize = 8;

    // ExecuteWarpEvents' list (map_warps.asm): an entry names where travel
    // lands and whether the arriving map needs a field transition.
    public const int WarpSize = 8;

    // The map's hidden-item list (map_items.asm).
    public const int ItemSize = 4;

    // A warp's trigger coordinate matches any value when bit 7 is set; the low
    // two bits of the side byte are the direction the player arrives moving.
    private const int WarpAny = 0x80;
    /// <summary>
    /// Side $03 gives direction 3. Side 0 means no arriving direction, and arrivingFrom is false.
    /// </summary>
    private const int WarpDirectionMask = 0x03;

    // $FF at a destination byte names no value: the current one is kept.
    private const int WarpKeep = 0xFF;

    // The highest music index an area may name.
    private const int HighestMusicIndex = 0x40; // MUSIC_ENDING

    public static MapSections Import(RomImage rom, int map)
    {
        var header = MapHeader.Read(rom, map);

        return new MapSections(
            ReadAreas(rom, header.AreasAddress, map),
            ReadBlockCopies(rom, header.StepEventsAddress, "step", map),
            ReadBlockCopies(rom, header.RoofEventsAddress, "roof", map),
            ReadWarps(rom, header.WarpsAddress, map),
            ReadOtherItems(rom, header.OtherItemsAddress, map));
    }

    // map_data_header.areas_off points at mapcoords_*.dat, a MapAreaDefinition
    // table ending in a $FFFF terminator. Every map's header names one with at
    // least one area.
    public static ImmutableArray<MapAreaDefinition> ReadAreas(RomImage rom, uint address, int map)
    {
        // Both 0 and $FFFFFFFF are taken to mean the header names no table.
        if (address is 0 or uint.MaxValue)
            throw new InvalidDataException(
                $"Map {map} has no area table; every map's header names one.");

        var areas = ImmutableArray.CreateBuilder<MapAreaDefinition>();

        // A non-terminating table would read map bytes forever.
        for (var at = address; rom.U16(at) != 0xFFFF; at += AreaSize)
        {
            var music = rom.U8(at + AreaMusicOffset);

            // 0x40 itself is allowed; anything above it is refused before the area is built.
            if (music > HighestMusicIndex)
                throw new InvalidDataException(
                    $"Map {map}'s area at ${at:X} names music {music}; the game's music indices end at MUSIC_ENDING (41).");

            areas.Add(new MapAreaDefinition(
                rom.U16(at), rom.U16(at + 2), rom.U16(at + 4), rom.U16(at + 6), rom.U16(at + 8),
                rom.U16(at + 10), rom.U16(at + 12), rom.U16(at + 14), rom.U16(at + 16),
                rom.U16(at + 18), rom.U16(at + 20), rom.U16(at + 22),
                rom.U8(at + 24), rom.U8(at + 25), rom.U8(at + 26), rom.U8(at + 27),
                rom.U8(at + 28), music));

            // At most 64 areas; the 65th throws.
            if (areas.Count > 64)
                throw new InvalidDataException(
                    $"Map {map}'s area table at ${address:X} is not terminated.");
        }

        // A table that opens with $FFFF is refused, since every map needs at least one area.
        if (areas.Count == 0)
            throw new InvalidDataException(
                $"Map {map}'s area table at ${address:X} is empty.");

        return areas.ToImmutable();
    }

    public static ImmutableArray<MapBlockCopyEvent> ReadBlockCopies(
        RomImage rom, uint address, string section, int map)
    {
        var events = ImmutableArray.CreateBuilder<MapBlockCopyEvent>();

        // A copy event whose first two bytes are both $FF ends the list. Up to 256 events are
        // accepted.
        for (var at = address; rom.U16(at) != 0xFFFF; at += BlockCopySize)
        {
            events.Add(new MapBlockCopyEvent(
                rom.U8(at), rom.U8(at + 1), rom.U8(at + 2), rom.U8(at + 3),
                rom.U8(at + 4), rom.U8(at + 5), rom.U8(at + 6), rom.U8(at + 7)));

            if (events.Count > 256)
                throw new InvalidDataException(
                    $"Map {map}'s {section} events at ${address:X} are not terminated.");
        }

        return events.ToImmutable();
    }

    public static ImmutableArray<MapWarpEvent> ReadWarps(RomImage rom, uint address, int map)
    {
        var warps = ImmutableArray.CreateBuilder<MapWarpEvent>();

        for (var at = address; rom.U16(at) != 0xFFFF; at += WarpSize)
        {
            // An entry is x trigger, y trigger, side, map, tile x, tile y, facing; its eighth
            // byte is not read.
            var side = rom.U8(at + 2);

            warps.Add(new MapWarpEvent(
                AnyOrValue(rom.U8(at)),
                AnyOrValue(rom.U8(at + 1)),
                Scroll: side != 0,
                Map: KeepOrValue(rom.U8(at + 3)),
                DestX: KeepOrValue(rom.U8(at + 4)),
                DestY: KeepOrValue(rom.U8(at + 5)),
                Facing: KeepOrValue(rom.U8(at + 6)),
                Direction: side == 0
                    ? null
                    : (FieldDirection)(side & WarpDirectionMask)));

            // A well-formed list ends after a handful of entries; one where it
            // never ends is a bad read, not 512 doors to step through.
            if (warps.Count > 512)
                throw new InvalidDataException(
                    $"Map {map}'s warp list at ${address:X} is not terminated.");
        }

        return warps.ToImmutable();
    }

    /// <summary>
    /// Any value with bit 7 set matches everything, not only $FF: $85 gives null, $05 gives 5.
    /// </summary>
    private static int? AnyOrValue(int trigger)
        => (trigger & WarpAny) != 0 ? null : trigger;

    /// <summary>
    /// Only exactly $FF means "keep"; every other byte is a destination.
    /// </summary>
    private static int? KeepOrValue(int destination)
        => destination == WarpKeep ? null : destination;

    public static ImmutableArray<MapItem> ReadOtherItems(RomImage rom, uint address, int map)
    {
        var items = ImmutableArray.CreateBuilder<MapItem>();

        for (var at = address; rom.U16(at) != 0xFFFF; at += ItemSize)
        {
            items.Add(new MapItem(rom.U8(at), rom.U8(at + 1), rom.U8(at + 2), rom.U8(at + 3)));

            if (items.Count > 256)
                throw new InvalidDataException(
                    $"Map {map}'s other item list at ${address:X} is not terminated.");
        }

        return items.ToImmutable();
    }

    // Each area resolved once into the main-layer rectangle and the music
    // index it plays.
    public static ImmutableArray<MapMusicArea> ReadMusicAreas(RomImage rom, uint address, int map)
        => ReadAreas(rom, address, map)
            .Select(area => new MapMusicArea(
                area.MainLayerStartX, area.MainLayerStartY,
                area.MainLayerEndX, area.MainLayerEndY, area.Music))
            .ToArray()
            .ToImmutableArray();
}
