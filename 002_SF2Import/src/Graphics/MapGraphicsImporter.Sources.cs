using System;
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

using TileSet = SF2.Core.Data.Graphics.TileSet;

public static partial class MapGraphicsImporter
{
    /// <summary>
    /// The palette at <c>pt_MapPalettes[index]</c>. Colour 0 is forced to $0000, over
    /// whatever the 16-colour block holds.
    /// </summary>
    public static Palette ImportPalette(RomImage rom, int index)
    {
        // The uint cast makes a negative index fail the same check.
        if ((uint)index >= 16)
            throw new ArgumentOutOfRangeException(nameof(index), $"Palette {index} is outside pt_MapPalettes (0-15).");

        // The longword at $64004 points to pt_MapPalettes, whose entries are 4-byte pointers. For
        // example, index 3 is read at table+12.
        uint address = rom.U32(rom.U32(0x06_4004) + (uint)(index * 4));
        // 16 colours of two big-endian bytes each make 32 bytes.
        var palette = Palette.FromBigEndianBytes(rom.Slice(address, 32));
        // SetItem returns a new array with colour 0 zeroed, whatever the ROM holds there.
        return new Palette(palette.Colors.SetItem(0, new MdColor(0)));
    }

    /// <summary>
    /// The tileset at <c>pt_MapTilesets[index]</c>, stack decompressed; one that does not fit
    /// its 4KB slot is refused.
    /// </summary>
    public static TileSet ImportTileset(RomImage rom, int index)
    {
        if ((uint)index >= 115)
            throw new ArgumentOutOfRangeException(nameof(index), $"Tileset {index} is outside pt_MapTilesets (0-114).");

        uint address = rom.U32(rom.U32(0x06_4000) + (uint)(index * 4));
        // The decompressor finds the stream's own end, so the span runs on to the end of the ROM.
        var stream = StackCompression.Decompress(rom.Span[(int)address..]);
        byte[] bytes = stream.Bytes;
        // Only the decompressed size is checked, and a tileset of exactly 4096 bytes passes.
        if (bytes.Length > TilesetSlotBytes)
            throw new NotSupportedException($"Tileset {index} decompresses to {bytes.Length} bytes, more than a {TilesetSlotBytes}-byte slot.");
        return TileSet.FromPacked4Bpp(bytes);
    }

    /// <summary>The 16x16 block list: one tile word per 8x8 tile.</summary>
    public static MapBlockSet ImportBlocks(RomImage rom, uint address)
    {
        ushort[] words = MapBlocks.Decode(rom.Span, address).Tiles;
        var tiles = ImmutableArray.CreateBuilder<MapTile>(words.Length);
        foreach (ushort word in words)
        {
            // Bits 0-10, 11, 12, 15 and 13-14 go to MapTile in that order. For example, $A803
            // gives 3, true, false, true, 1.
            tiles.Add(new MapTile(
                word & 0x07FF,
                (word & 0x0800) != 0,
                (word & 0x1000) != 0,
                (word & 0x8000) != 0,
                (word >> 13) & 3));
        }
        return new MapBlockSet(tiles.MoveToImmutable());
    }

    /// <summary>The 4x4-block layout: one word per cell, split into block index and attribute bits.</summary>
    public static MapLayout ImportLayout(RomImage rom, uint address)
    {
        ushort[] words = MapLayoutData.Decode(rom.Span, address).Words;
        var cells = ImmutableArray.CreateBuilder<MapLayoutCell>(words.Length);
        foreach (ushort word in words)
            cells.Add(new MapLayoutCell(word & 0x03FF, word & 0xFC00));
        return new MapLayout(cells.MoveToImmutable());
    }

    /// <summary>The flag-block copy list: eight bytes per entry, terminated by a $FFFF word.</summary>
    public static ImmutableArray<FlagBlockCopy> ReadFlagBlockCopies(RomImage rom, uint address)
    {
        var copies = ImmutableArray.CreateBuilder<FlagBlockCopy>();
        // The $FFFF terminator word is not added as an entry.
        for (uint entry = address; rom.U16(entry) != 0xFFFF; entry += 8)
        {
            copies.Add(new FlagBlockCopy(
                rom.U16(entry),
                new MapArea(rom.U8(entry + 2), rom.U8(entry + 3), rom.U8(entry + 4), rom.U8(entry + 5)),
                rom.U8(entry + 6),
                rom.U8(entry + 7)));
            // The 257th entry throws.
            if (copies.Count > 256) throw new InvalidDataException($"Flag block copy list at ${address:X} is not terminated.");
        }
        return copies.ToImmutable();
    }

    /// <summary>The chest list: four bytes per entry, terminated by a $FFFF word.</summary>
    public static ImmutableArray<ChestBlock> ReadChests(RomImage rom, uint address)
    {
        var chests = ImmutableArray.CreateBuilder<ChestBlock>();
        // The terminator is the word over an entry's first two bytes, so a chest starting $FF,$FF
        // would end the list.
        for (uint entry = address; rom.U16(entry) != 0xFFFF; entry += 4)
        {
            chests.Add(new ChestBlock(rom.U8(entry), rom.U8(entry + 1), rom.U8(entry + 2), rom.U8(entry + 3)));
            if (chests.Count > 256) throw new InvalidDataException($"Chest list at ${address:X} is not terminated.");
        }
        return chests.ToImmutable();
    }
}
