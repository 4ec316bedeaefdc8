using System;
using System.IO;
using System.Linq;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the diamond menus that the services and the field open (item, church, shop,
/// caravan, depot, field) and the shop's inventory screen.
/// </summary>
/// <remarks>
/// A diamond menu is one entry of <c>pt_tiles_Menu</c>
/// (<see cref="BattleUiImporter.MenuTilesPointerTable"/>) and one of the menu name table
/// (<see cref="BattleUiImporter.MenuNamesPointerTable"/>), drawn from the icon tiles that
/// a long cell points at. Of the menus the services open, the code names that cell for the
/// item menu only (<see cref="BattleSelectionImporter.PointerToItemMenuTiles"/>): the other
/// menus' icon numbers and names are read, and their icon tiles are blank. The field menu
/// and the shop screen have no address in the code at all, so they are blank art of the
/// shape their callers read.
/// </remarks>
public static class ServiceScreenImporter
{
    /// <summary>
    /// The shop's highlight is drawn as a 4x4 sprite from tile 0, so tiles 0 to 15 are read.
    /// </summary>
    private const int ShopHighlightTileCount = 16;

    /// <summary>
    /// A diamond menu by its index in <c>pt_tiles_Menu</c>. Its icon numbers and names are
    /// read from the menu tables. The item menu's icon tiles are read through the cell the code
    /// names for them. The code names that cell for none of the other menus the services and
    /// the field open (5 to 8), so every other menu gets blank icons (zeros,
    /// <see cref="BattleUiImporter.IconBytes"/> each) and only the side borders of
    /// <see cref="BattleUiImporter.BuildDiamondTiles"/> show. The battle's main menu is read by
    /// <see cref="BattleUiImporter.Import"/> with its own cell.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="menuIndex">The menu's index in <c>pt_tiles_Menu</c>.</param>
    public static BattlefieldMenuGraphics ImportDiamondMenu(RomImage rom, int menuIndex) =>
        TilePointerCell(menuIndex) is { } pointerToTiles
            ? ImportDiamondMenu(rom, menuIndex, pointerToTiles)
            : ReadDiamondMenu(rom, menuIndex, _ => new byte[BattleUiImporter.IconBytes]);

    /// <summary>
    /// One diamond menu: its eight tile sets (four selections, two frames each, as
    /// <see cref="BattleUiImporter.BuildDiamondTiles"/> builds them) and its four names.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="menuIndex">The menu's index in <c>pt_tiles_Menu</c>.</param>
    /// <param name="pointerToTiles">
    /// The long cell that holds the address of the menu's icon tiles; icon n starts
    /// n * <see cref="BattleUiImporter.IconBytes"/> bytes after that address.
    /// </param>
    public static BattlefieldMenuGraphics ImportDiamondMenu(RomImage rom, int menuIndex, uint pointerToTiles) =>
        ReadDiamondMenu(rom, menuIndex, id =>
            rom.Slice(rom.U32(pointerToTiles) + (uint)(id * BattleUiImporter.IconBytes), BattleUiImporter.IconBytes).ToArray());

    /// <summary>
    /// One diamond menu with the icon tiles that <paramref name="iconTiles"/> gives for each of
    /// its four icon numbers.
    /// </summary>
    private static BattlefieldMenuGraphics ReadDiamondMenu(RomImage rom, int menuIndex, Func<int, byte[]> iconTiles)
    {
        // Read the same way as the battle's main menu: the entry packs four icon numbers, most
        // significant byte first, and bit 31 marks it as such a list.
        var entry = rom.U32(BattleUiImporter.MenuTilesPointerTable + 4u * (uint)menuIndex);
        if ((entry & 0x80000000) == 0)
        {
            throw new InvalidDataException(
                $"pt_tiles_Menu[{menuIndex}] is ${entry:X8}: expected a list of icon numbers (bit 31 set).");
        }

        int[] iconIds =
        [
            (int)(entry >> 24) & 0x7F, (int)(entry >> 16) & 0xFF,
            (int)(entry >> 8) & 0xFF, (int)entry & 0xFF,
        ];

        var icons = iconIds.Select(iconTiles).ToArray();

        return new BattlefieldMenuGraphics(
            BattleUiImporter.BuildDiamondTiles(rom, icons),
            BattleUiImporter.ReadMenuNames(rom, menuIndex));
    }

    /// <summary>
    /// The field menu. The code names neither its index in <c>pt_tiles_Menu</c> nor the cell
    /// that points at its icon tiles, so this is a blank diamond menu: eight blank tile sets
    /// and four empty names. Read it with <see cref="ImportDiamondMenu(RomImage, int, uint)"/>
    /// once both are known.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static BattlefieldMenuGraphics ImportFieldMenu(RomImage rom) => BlankDiamondMenu();

    /// <summary>
    /// The shop's inventory screen. The code names no address for its layout, price tag or
    /// highlight tiles, so all of it is blank: a 27x6 layout of tile 0, a four-tile price tag,
    /// ten digit patterns and 16 highlight tiles, the sizes the shop's drawing reads.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static ShopScreenGraphics ImportShopScreen(RomImage rom) => new(
        [.. new MapTile[ShopScreenGraphics.Width * ShopScreenGraphics.Height]],
        TileSet.FromPacked4Bpp(new byte[ShopScreenGraphics.PriceTagBlankBytes]),
        [.. new byte[10 * ShopScreenGraphics.PriceTagDigitBytes]],
        TileSet.FromPacked4Bpp(new byte[ShopHighlightTileCount * TileSet.PackedBytesPerTile]));

    /// <summary>
    /// A diamond menu with no art: eight blank tile sets of the
    /// <see cref="BattleUiGraphics.DiamondMenuTileCount"/> tiles that
    /// <see cref="BattleUiImporter.BuildDiamondTiles"/> builds, and four empty names.
    /// </summary>
    internal static BattlefieldMenuGraphics BlankDiamondMenu() => new(
        [.. Enumerable.Range(0, 8).Select(_ =>
            TileSet.FromPacked4Bpp(new byte[BattleUiGraphics.DiamondMenuTileCount * TileSet.PackedBytesPerTile]))],
        [.. Enumerable.Repeat(string.Empty, 4)]);

    /// <summary>
    /// The long cell that points at a menu's icon tiles, for the item menu, the one the code
    /// names it for; null for every other menu.
    /// </summary>
    private static uint? TilePointerCell(int menuIndex) => menuIndex switch
    {
        BattleSelectionImporter.ItemMenuIndex => BattleSelectionImporter.PointerToItemMenuTiles,
        _ => null,
    };
}
