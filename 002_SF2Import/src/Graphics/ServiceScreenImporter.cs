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
/// item menu only (<see cref="BattleSelectionImporter.PointerToItemMenuTiles"/>). The field
/// menu and the shop screen have no address in the code at all.
/// </remarks>
public static class ServiceScreenImporter
{
    /// <summary>
    /// A diamond menu whose tile pointer cell the code names: the item menu. Every other menu
    /// throws <see cref="NotSupportedException"/>.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="menuIndex">The menu's index in <c>pt_tiles_Menu</c>.</param>
    public static BattlefieldMenuGraphics ImportDiamondMenu(RomImage rom, int menuIndex) =>
        ImportDiamondMenu(rom, menuIndex, TilePointerCell(menuIndex));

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
    public static BattlefieldMenuGraphics ImportDiamondMenu(RomImage rom, int menuIndex, uint pointerToTiles)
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

        var tiles = rom.U32(pointerToTiles);
        var icons = iconIds
            .Select(id => rom.Slice(tiles + (uint)(id * BattleUiImporter.IconBytes), BattleUiImporter.IconBytes).ToArray())
            .ToArray();

        return new BattlefieldMenuGraphics(
            BattleUiImporter.BuildDiamondTiles(rom, icons),
            BattleUiImporter.ReadMenuNames(rom, menuIndex));
    }

    /// <summary>
    /// The field menu. The code names neither its index in <c>pt_tiles_Menu</c> nor the cell
    /// that points at its icon tiles, so this throws; read it with
    /// <see cref="ImportDiamondMenu(RomImage, int, uint)"/> once both are known.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static BattlefieldMenuGraphics ImportFieldMenu(RomImage rom) =>
        throw new NotSupportedException(
            "The field menu's index in pt_tiles_Menu and its tile pointer cell are not named in the code.");

    /// <summary>
    /// The shop's inventory screen. The code names no address for its layout, price tag or
    /// highlight tiles, so this throws.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static ShopScreenGraphics ImportShopScreen(RomImage rom) =>
        throw new NotSupportedException(
            "The shop screen's inventory layout, price tag and highlight tiles have no address in the code.");

    /// <summary>
    /// The long cell that points at a menu's icon tiles, for the item menu, the one the code
    /// names it for.
    /// </summary>
    private static uint TilePointerCell(int menuIndex) => menuIndex switch
    {
        BattleSelectionImporter.ItemMenuIndex => BattleSelectionImporter.PointerToItemMenuTiles,
        _ => throw new NotSupportedException(
            $"The cell that points at diamond menu {menuIndex}'s icon tiles is not named in the code; " +
            "call ImportDiamondMenu(rom, menuIndex, pointerToTiles)."),
    };
}
