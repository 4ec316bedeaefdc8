using System;
using System.Collections.Immutable;
using System.IO;

namespace SF2.Import.Graphics;

/// <summary>
/// One map's header: its palette, its tileset slots and the pointers to its data.
/// </summary>
/// <param name="Map">The map number this entry is for (0-78), which is also its index.</param>
/// <param name="Address">The header's byte address, read from the map's <c>table_MapData</c> pointer.</param>
/// <param name="PaletteIndex">The <c>pt_MapPalettes</c> index (0-15).</param>
/// <param name="TilesetIndices">
/// The five <c>pt_MapTilesets</c> indices, one per slot. Null where the entry holds
/// <c>$80</c> or above and the slot loads nothing.
/// </param>
/// <param name="BlocksAddress">Pointer to the compressed 16x16 blocks.</param>
/// <param name="LayoutAddress">Pointer to the compressed 4x4-block layout.</param>
/// <param name="AreasAddress">Pointer to the area definitions.</param>
/// <param name="FlagBlockCopiesAddress">Pointer to the $FFFF-terminated flag-block copy list, eight bytes per entry.</param>
/// <param name="StepEventsAddress">Pointer to the step events.</param>
/// <param name="RoofEventsAddress">Pointer to the roof events.</param>
/// <param name="WarpsAddress">Pointer to the warp points.</param>
/// <param name="ChestItemsAddress">Pointer to the $FFFF-terminated chest list, four bytes per entry.</param>
/// <param name="OtherItemsAddress">Pointer to the other items.</param>
/// <param name="AnimationsAddress">Pointer to the tile animation; null where bit 31 says there is none.</param>
public sealed record MapHeader(
    int Map,
    uint Address,
    int PaletteIndex,
    ImmutableArray<int?> TilesetIndices,
    uint BlocksAddress,
    uint LayoutAddress,
    uint AreasAddress,
    uint FlagBlockCopiesAddress,
    uint StepEventsAddress,
    uint RoofEventsAddress,
    uint WarpsAddress,
    uint ChestItemsAddress,
    uint OtherItemsAddress,
    uint? AnimationsAddress = null)
{
    /// <summary>Byte offsets of the header's longword pointers.</summary>
    public const uint BlocksPointerOffset = 6;

    /// <summary>
    /// Byte 0 is the palette and bytes 1-5 are the five tileset slots. Ten longwords follow at
    /// 4-byte steps from 6 to 42, so a header spans 46 bytes.
    /// </summary>
    public const uint LayoutPointerOffset = 10;
    public const uint AreasPointerOffset = 14;
    public const uint FlagBlockCopiesPointerOffset = 18;
    public const uint StepEventsPointerOffset = 22;
    public const uint RoofEventsPointerOffset = 26;
    public const uint WarpsPointerOffset = 30;
    public const uint ChestItemsPointerOffset = 34;
    public const uint OtherItemsPointerOffset = 38;
    public const uint AnimationsPointerOffset = 42;

    /// <summary>
    /// Reads entry <paramref name="map"/>. The palette index and the five tileset slots are
    /// checked against what the ROM's tables can actually supply.
    /// </summary>
    public static MapHeader Read(RomImage rom, int map)
    {
        // There are 79 entries, and the uint cast makes negative maps fail the same check.
        if ((uint)map >= 79)
            throw new ArgumentOutOfRangeException(nameof(map), $"Map {map} is outside table_MapData (0-78).");

        // The longword at $64008 points to table_MapData, whose entries are 4-byte pointers. For
        // example, map 2 is read at table+8.
        uint address = rom.U32(rom.U32(0x06_4008) + (uint)(map * 4));

        int paletteIndex = rom.U8(address);
        // A bad index here is a data fault, so it throws InvalidDataException before
        // ImportPalette's argument check is reached.
        if (paletteIndex >= 16)
            throw new InvalidDataException($"Map {map} names palette {paletteIndex}; pt_MapPalettes has 16.");

        // Bit 31 of the animation pointer says the map has none.
        uint animations = rom.U32(address + AnimationsPointerOffset);

        var tilesets = ImmutableArray.CreateBuilder<int?>(5);
        for (uint slot = 0; slot < 5; slot++)
        {
            // Slot n is header byte 1+n.
            int index = rom.U8(address + 1 + slot);
            // Every value from $80 to $FF marks an empty slot.
            if (index >= 0x80)
            {
                // An empty slot: nothing is loaded for it.
                tilesets.Add(null);
                continue;
            }
            // Values 115-127 are below the empty marker yet past the table's end, so they are
            // refused.
            if (index >= 115)
                throw new InvalidDataException($"Map {map} names tileset {index}; pt_MapTilesets has 115.");
            tilesets.Add(index);
        }

        // The other pointers are taken as read and are not checked against the ROM's size.
        return new MapHeader(
            map, address, paletteIndex,
            tilesets.MoveToImmutable(),
            rom.U32(address + BlocksPointerOffset),
            rom.U32(address + LayoutPointerOffset),
            rom.U32(address + AreasPointerOffset),
            rom.U32(address + FlagBlockCopiesPointerOffset),
            rom.U32(address + StepEventsPointerOffset),
            rom.U32(address + RoofEventsPointerOffset),
            rom.U32(address + WarpsPointerOffset),
            rom.U32(address + ChestItemsPointerOffset),
            rom.U32(address + OtherItemsPointerOffset),
            (animations & 0x8000_0000) == 0 ? animations : null);
    }
}
