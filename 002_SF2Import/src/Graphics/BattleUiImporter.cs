/*
 * Reads the battle-mode interface graphics out of a RomImage and returns them as one
 * BattleUiGraphics. Import decompresses the base tiles and reads the mini status window and
 * diamond menu layouts as tile words through DecodeTile. It takes four icon numbers from the
 * second menu tile pointer entry, uses them to pick icons from the main menu tile block, and
 * composes eight diamond tile sets from those icons and the border pieces. It also reads the four
 * names of menu 1, then finds the cursor tiles by scanning a code range and decompresses them.
 * Each size or layout mismatch is raised as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Extracts the base tiles, the mini status window and diamond menu layouts, the
/// diamond menu's tile sets, the menu names and the cursor tiles of battle mode.
/// </summary>
public static class BattleUiImporter
{
    /// <summary>The pointer to the compressed base tiles.</summary>
    public const uint PointerToBaseTiles = 0x1EE028;

    /// <summary>The pointer to the hand-drawn menu icons.</summary>
    public const uint PointerToMainMenuTiles = 0x28010;

    /// <summary>The menu tile pointer table (<c>pt_tiles_Menu</c>).</summary>
    public const uint MenuTilesPointerTable = 0x1115C;

    /// <summary>One pointer per menu to four name pointers.</summary>
    public const uint MenuNamesPointerTable = 0x11180;

    /// <summary>The mini status window layout: nine columns of five tiles.</summary>
    public const uint MiniStatusLayout = 0x11AEC;

    /// <summary>
    /// 90 bytes: the 45 two-byte tile words of the window.
    /// </summary>
    public const int MiniStatusLayoutBytes = 9 * 5 * 2;

    /// <summary>The 18 x 6 diamond menu layout.</summary>
    public const uint DiamondMenuLayout = 0x10E1C;

    /// <summary>
    /// 0xD8 is 216 bytes, the 108 words of an 18 x 6 layout.
    /// </summary>
    public const int DiamondMenuLayoutBytes = 0xD8;

    /// <summary>Four side borders of three 16-byte pieces each.</summary>
    public const uint DiamondBorderTiles = 0x11306;

    /// <summary>
    /// 192 bytes: 48 bytes per border, each border being three 16-byte pieces.
    /// </summary>
    public const int DiamondBorderBytes = 4 * 48;

    /// <summary>The code range searched for the instructions that load the cursor tiles.</summary>
    public const uint CursorSearchStart = 0x22C84;
    public const uint CursorSearchEnd = 0x2379A;
    /// <summary>
    /// 0x2000 bytes are 256 tiles of 32 bytes. 0x240 bytes are one icon, made of two frames of 288
    /// bytes. 0x800 bytes are 64 tiles.
    /// </summary>
    public const int BaseTileBytes = 0x2000;
    public const int IconBytes = 0x240;
    public const int CursorTileBytes = 0x800;

    /// <summary>
    /// A 4bpp tile is 32 bytes. FrameBytes is one icon frame of nine tiles, and SideIconTiles is
    /// the width, in tiles, of a composed middle row.
    /// </summary>
    private const int TileBytes = 32;
    private const int BorderBytes = 48;
    private const int FrameBytes = 288;
    private const int SideIconTiles = 12;

    public static BattleUiGraphics Import(RomImage rom)
    {
        var baseTiles = LoadBaseTiles(rom);
        var miniStatus = ReadTiles(rom, MiniStatusLayout, 45);
        if (miniStatus.Length != 45)
        {
            throw new InvalidDataException(
                $"The mini status window layout has {miniStatus.Length} tiles, " +
                "expected nine columns of five.");
        }

        // The 45 tiles are split in runs of five: the first three runs (tiles 0-14), the fourth
        // run (15-19), and then all the rest (20-44).
        const int MiniStatusColumns = 5;
        var diamondArt = ReadTiles(rom, DiamondMenuLayout, 108);
        if (diamondArt.Length != 108)
        {
            throw new InvalidDataException(
                $"The diamond menu layout has {diamondArt.Length} tiles, expected 18 x 6.");
        }

        // The second entry packs four icon numbers, most significant byte first; bit 31
        // marks it as such a list.
        var topRow = rom.U32(MenuTilesPointerTable + 4);
        if ((topRow & 0x80000000) == 0)
        {
            throw new InvalidDataException(
                $"pt_tiles_Menu[1] is ${topRow:X8}: expected a list of icon numbers (bit 31 set).");
        }

        // Bit 31 is masked off the top byte so that it does not become part of the first number;
        // for $80010203 the numbers are 0, 1, 2 and 3.
        int[] iconIds =
        [
            (int)(topRow >> 24) & 0x7F, (int)(topRow >> 16) & 0xFF,
            (int)(topRow >> 8) & 0xFF, (int)topRow & 0xFF,
        ];

        // The word at PointerToMainMenuTiles is an address, and icon n starts n * 0x240 bytes past
        // it, so icon 3 starts at +0x6C0.
        var mainMenuTiles = rom.U32(PointerToMainMenuTiles);
        var icons = iconIds
            .Select(id => rom.Slice(mainMenuTiles + (uint)(id * IconBytes), IconBytes).ToArray())
            .ToArray();

        return new BattleUiGraphics(
            baseTiles,
            [.. miniStatus.Take(3 * MiniStatusColumns)],
            [.. miniStatus.Skip(3 * MiniStatusColumns).Take(MiniStatusColumns)],
            [.. miniStatus.Skip(4 * MiniStatusColumns)],
            diamondArt,
            BuildDiamondTiles(rom, icons),
            ReadMenuNames(rom, 1),
            LoadCursorTiles(rom));
    }

    /// <summary>One tile set for each of the four selected icons in each of two frames.</summary>
    internal static ImmutableArray<TileSet> BuildDiamondTiles(RomImage rom, byte[][] icons)
    {
        // Sets are added selected-major, so set 2 * selected + frame shows icon "selected" in the
        // given frame; icons needs four arrays of at least 576 bytes.
        var borders = rom.Slice(DiamondBorderTiles, DiamondBorderBytes).ToArray();
        var tileSets = ImmutableArray.CreateBuilder<TileSet>(8);
        for (var selected = 0; selected < 4; selected++)
        {
            for (var frame = 0; frame < 2; frame++)
            {
                tileSets.Add(TileSet.FromPacked4Bpp(ComposeDiamondTiles(icons, borders, selected, frame)));
            }
        }

        return tileSets.MoveToImmutable();
    }

    private static TileSet LoadBaseTiles(RomImage rom)
    {
        // The word at PointerToBaseTiles is the ROM offset of the compressed data; decompression
        // starts there, and only the decoded length is checked.
        var pointer = rom.U32(PointerToBaseTiles);
        var bytes = SF2.Import.Compression.StackCompression.Decompress(rom.Span.Slice((int)pointer)).Bytes;
        if (bytes.Length != BaseTileBytes)
        {
            throw new InvalidDataException(
                $"The base tiles decompress to {bytes.Length} bytes, expected {BaseTileBytes}.");
        }

        return TileSet.FromPacked4Bpp(bytes);
    }

    private static TileSet LoadCursorTiles(RomImage rom)
    {
        // The scan looks for an opcode word 0x41FA whose next word is a displacement and whose
        // following six bytes equal target.
        ReadOnlySpan<byte> target = [0x43, 0xF9, 0x00, 0x00, 0xD0, 0x00];
        var pointer = 0u;
        var count = 0;
        // Stepping by two stays on word addresses, and the bound keeps the whole ten-byte match
        // (opcode, displacement and target) inside the range.
        for (var address = CursorSearchStart;
            address + 4u + (uint)target.Length <= CursorSearchEnd;
            address += 2)
        {
            if (rom.U16(address) == 0x41FA && rom.Slice(address + 4u, target.Length).SequenceEqual(target))
            {
                // The displacement is signed and counts from its own word: at $22D00, a
                // displacement of $FFF0 gives $22D02 - $10 = $22CF2.
                pointer = address + 2u + (uint)(short)rom.U16(address + 2u);
                count++;
            }
        }

        // No match and several matches both fail, so the address never comes from an ambiguous
        // scan.
        if (count != 1)
        {
            throw new InvalidDataException(
                $"Found {count} instructions that load the cursor tiles, expected exactly one.");
        }

        var bytes = SF2.Import.Compression.StackCompression.Decompress(rom.Span.Slice((int)pointer)).Bytes;
        if (bytes.Length != CursorTileBytes)
        {
            throw new InvalidDataException(
                $"The cursor tiles decompress to {bytes.Length} bytes, expected {CursorTileBytes}.");
        }

        return TileSet.FromPacked4Bpp(bytes);
    }

    /// <summary>
    /// Bits 0-10 are the index, bit 11 is the horizontal flip, bit 12 the vertical flip, bits 13-14
    /// the palette and bit 15 the priority: $A805 decodes to tile 5, horizontal flip, palette 1,
    /// priority set.
    /// </summary>
    public static MapTile DecodeTile(ushort word) => new(
        TileIndex: word & 0x07FF,
        HFlip: (word & 0x0800) != 0,
        VFlip: (word & 0x1000) != 0,
        Priority: (word & 0x8000) != 0,
        Palette: (word >> 13) & 0x3);

    /// <summary>
    /// Reads count consecutive words from address and always yields exactly count tiles.
    /// </summary>
    private static ImmutableArray<MapTile> ReadTiles(RomImage rom, uint address, int count)
    {
        var tiles = ImmutableArray.CreateBuilder<MapTile>(count);
        for (var i = 0; i < count; i++)
        {
            tiles.Add(DecodeTile(rom.U16(address + 2u * (uint)i)));
        }

        return tiles.MoveToImmutable();
    }

    private static byte[] ComposeDiamondTiles(byte[][] icons, byte[] borders, int selected, int frame)
    {
        // The output is 42 tiles: icon 0's frame (9 tiles), two composed rows of 12 tiles, and
        // icon 3's frame (9 tiles), which is 288 + 384 + 384 + 288 bytes.
        var tiles = new List<byte>(42 * TileBytes);
        tiles.AddRange(IconFrame(0));
        tiles.AddRange(Row(1, 0, 1));
        tiles.AddRange(Row(2, 2, 3));
        tiles.AddRange(IconFrame(3));
        return [.. tiles];

        // Only the selected icon in frame 1 takes its second 288 bytes; every other case takes the
        // first 288.
        byte[] IconFrame(int icon) =>
            icons[icon].AsSpan(icon == selected && frame == 1 ? FrameBytes : 0, FrameBytes).ToArray();

        byte[] Row(int icon, int borderTop, int borderBottom)
        {
            var row = new byte[SideIconTiles * TileBytes];
            CopyBorder(borders, borderTop, row, 0);
            var panel = IconFrame(icon);
            // Top border pieces fill the first halves of tiles 0-2. Panel tile x puts its first 16
            // bytes into the second half of row tile x and its last 16 into the first half of tile
            // x + 3 (for x = 0, offsets 16 and 96). The bottom border then fills the second halves
            // of tiles 9-11, so every half is written once.
            var at = 16;
            for (var x = 0; x < 9; x++)
            {
                Array.Copy(panel, x * TileBytes, row, at, 16);
                Array.Copy(panel, x * TileBytes + 16, row, at + 80, 16);
                at += TileBytes;
            }

            // After the loop, at is 16 + 9 * 32 = 304, the second half of tile 9.
            CopyBorder(borders, borderBottom, row, at);
            return row;
        }

        static void CopyBorder(byte[] borders, int border, byte[] tmp, int at)
        {
            // Piece i of a border lands at the start of tile i counted from at, and the other 16
            // bytes of each of those tiles are left untouched.
            for (var index = 0; index < 3; index++)
            {
                Array.Copy(borders, border * BorderBytes + index * 16, tmp,
                    at + index * TileBytes, 16);
            }
        }
    }

    internal static ImmutableArray<string> ReadMenuNames(RomImage rom, int menuIndex)
    {
        // The entry for menuIndex is the address of four name pointers. Each name runs up to its
        // first zero byte, with each byte becoming one char, so a name that starts with zero is
        // empty.
        var pointers = rom.U32((uint)(MenuNamesPointerTable + 4 * menuIndex));
        return [.. Enumerable.Range(0, 4).Select(index =>
        {
            var address = rom.U32(pointers + (uint)(4 * index));
            var name = new System.Text.StringBuilder();
            for (byte value; (value = rom.U8(address++)) != 0; name.Append((char)value))
            {
            }

            return name.ToString();
        })];
    }
}
