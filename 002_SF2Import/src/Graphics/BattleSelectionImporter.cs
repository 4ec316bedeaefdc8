using System;
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Extracts the layouts of the two battle-selection menus (the magic menu and the item
/// menu), the spell level indicator layouts, the four side borders of the diamond, the
/// red box highlight tiles and the item menu's diamond tiles and names.
/// </summary>
public static class BattleSelectionImporter
{
    /// <summary>The 18 x 6 magic menu layout.</summary>
    public const uint MagicLayout = 0x10EF4;

    /// <summary>The 18 x 6 item menu layout, directly after the magic menu's.</summary>
    public const uint ItemLayout = 0x10FCC;

    /// <summary>
    /// 18 x 6 tile words of two bytes each; the item layout starts exactly 216 ($D8) bytes after
    /// the magic layout.
    /// </summary>
    public const int LayoutBytes = 216;

    /// <summary>
    /// The pointer table of the spell level indicators, followed by the six-tile layouts
    /// it points at, up to <see cref="LevelIndicatorEnd"/>.
    /// </summary>
    public const uint LevelIndicatorTable = 0x110A4;
    /// <summary>
    /// The table takes 16 x 4 = 64 bytes, leaving $1115C - $110E4 = 120 bytes for the layouts: room
    /// for ten distinct six-tile layouts.
    /// </summary>
    public const uint LevelIndicatorEnd = 0x1115C;
    public const int LevelIndicatorEntries = 16;
    public const int LevelIndicatorTiles = 6;

    /// <summary>The menu index the item menu's diamond tiles and names are read with.</summary>
    public const int ItemMenuIndex = 3;

    /// <summary>
    /// Holds a pointer to the tiles, four bytes after BattleUiImporter.PointerToMainMenuTiles.
    /// </summary>
    public const uint PointerToItemMenuTiles = 0x28014;

    /// <summary>The code range searched for the instructions that load the red box tiles.</summary>
    public const uint HighlightSearchStart = 0x10A4A;
    /// <summary>
    /// The search stops at $10E1C, where the diamond menu layout begins.
    /// </summary>
    public const uint HighlightSearchEnd = 0x10E1C;
    /// <summary>
    /// Ten 4bpp tiles of 32 bytes.
    /// </summary>
    public const int HighlightTileBytes = 320;

    /// <summary>
    /// Four rows of eight 4bpp pixels at four bytes per row.
    /// </summary>
    private const int BorderPieceBytes = 16;

    public static BattleSelectionGraphics Import(RomImage rom)
    {
        var magicTiles = ReadTiles(rom, MagicLayout, 108);
        var itemTiles = ReadTiles(rom, ItemLayout, 108);
        if (magicTiles.Length != 108)
        {
            throw new InvalidDataException(
                $"The magic menu layout has {magicTiles.Length} tiles, expected 18 x 6.");
        }

        var levelIndicators = ImmutableArray.CreateBuilder<ImmutableArray<MapTile>>(LevelIndicatorEntries);
        for (var entry = 0; entry < LevelIndicatorEntries; entry++)
        {
            // Each entry is a 32-bit address. It must point past the 64-byte table and leave all
            // six tile words before LevelIndicatorEnd, so a misread pointer fails here.
            var layout = rom.U32((uint)(LevelIndicatorTable + 4 * entry));
            if (layout < LevelIndicatorTable + 4 * LevelIndicatorEntries ||
                layout + 2u * LevelIndicatorTiles > LevelIndicatorEnd)
            {
                throw new InvalidDataException(
                    $"pt_layouts_SpellLevelIndicator[{entry}] is ${layout:X}, outside the level indicator layouts.");
            }

            levelIndicators.Add(ReadTiles(rom, layout, LevelIndicatorTiles));
        }

        var borders = ImmutableArray.CreateBuilder<IndexedImage>(4);
        for (var border = 0; border < 4; border++)
        {
            borders.Add(SideBorder(rom, border));
        }

        var highlightTiles = TileSet.FromPacked4Bpp(
            rom.Slice(FindHighlightTiles(rom), HighlightTileBytes));
        var menu = ServiceScreenImporter.ImportDiamondMenu(rom, ItemMenuIndex, PointerToItemMenuTiles);

        return new BattleSelectionGraphics(
            magicTiles, itemTiles, levelIndicators.MoveToImmutable(),
            borders.MoveToImmutable(),
            highlightTiles,
            menu.DiamondMenuTiles, menu.Names);
    }

    /// <summary>
    /// One side border as a 16 x 4 image: the rows of its first piece on the left and
    /// the rows of its third piece on the right.
    /// </summary>
    private static IndexedImage SideBorder(RomImage rom, int border)
    {
        // Each side border is three consecutive 16-byte pieces, so border n starts 48 * n bytes
        // into the border tiles. The middle piece is not drawn here.
        var pieces = rom.Slice(
            (uint)(BattleUiImporter.DiamondBorderTiles + border * 3 * BorderPieceBytes),
            3 * BorderPieceBytes);
        var pixels = new byte[16 * 4];
        for (var row = 0; row < 4; row++)
        {
            for (var x = 0; x < 8; x++)
            {
                pixels[row * 16 + x] = Nibble(pieces, row * 4, x);
                // The third piece starts at byte 32 of the three-piece slice.
                pixels[row * 16 + 8 + x] = Nibble(pieces, 32 + row * 4, x);
            }
        }

        return new IndexedImage(16, 4, [.. pixels]);
    }

    /// <summary>
    /// The high nibble is the left pixel: a byte $3A gives 3 at even x and 10 at odd x.
    /// </summary>
    private static byte Nibble(ReadOnlySpan<byte> data, int rowStart, int x) =>
        (byte)((x & 1) == 0 ? data[rowStart + x / 2] >> 4 : data[rowStart + x / 2] & 0xF);

    private static uint FindHighlightTiles(RomImage rom)
    {
        ReadOnlySpan<byte> target = [0x43, 0xF9, 0x00, 0x00, 0xBC, 0x00];
        var found = 0u;
        var count = 0;
        // Steps by two so only word-aligned starts are tried, and the whole pattern must fit
        // before the end address.
        for (var address = HighlightSearchStart;
            address + 4u + (uint)target.Length <= HighlightSearchEnd;
            address += 2)
        {
            if (rom.U16(address) == 0x41FA && rom.Slice(address + 4u, target.Length).SequenceEqual(target))
            {
                // The word after the opcode is a signed displacement from its own address. $FFFE
                // there gives the address of the opcode itself.
                found = address + 2u + (uint)(short)rom.U16(address + 2u);
                count++;
            }
        }

        // Zero or several matches both leave no single tile address to use.
        if (count != 1)
        {
            throw new InvalidDataException(
                $"Found {count} instructions that load the red box tiles, expected exactly one.");
        }

        return found;
    }

    private static ImmutableArray<MapTile> ReadTiles(RomImage rom, uint address, int count)
    {
        var tiles = ImmutableArray.CreateBuilder<MapTile>(count);
        for (var i = 0; i < count; i++)
        {
            tiles.Add(BattleUiImporter.DecodeTile(rom.U16(address + 2u * (uint)i)));
        }

        return tiles.MoveToImmutable();
    }
}
