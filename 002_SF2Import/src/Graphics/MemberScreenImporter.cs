using System;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the member-status screen's window layouts and highlight tiles, and the menu that
/// the battlefield opens when no unit is chosen.
/// </summary>
/// <remarks>
/// The code names no address for any of the member screen's layouts or its highlight
/// tiles, and neither the index in <c>pt_tiles_Menu</c> nor the tile pointer cell of the
/// battlefield menu, so both readers throw <see cref="NotSupportedException"/>. A diamond
/// menu whose index and cell are known is read with
/// <see cref="ServiceScreenImporter.ImportDiamondMenu(RomImage, int, uint)"/>.
/// </remarks>
public static class MemberScreenImporter
{
    /// <summary>
    /// The member screen's status, portrait, kill/defeat, gold and spell-level layouts and
    /// its highlight tiles. No address for them is in the code, so this throws.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static MemberScreenGraphics Import(RomImage rom) =>
        throw new NotSupportedException(
            "The member screen's window layouts and highlight tiles have no address in the code.");

    /// <summary>
    /// The battlefield menu. Its index in <c>pt_tiles_Menu</c> and its tile pointer cell are
    /// not named in the code, so this throws.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static BattlefieldMenuGraphics ImportBattlefieldMenu(RomImage rom) =>
        throw new NotSupportedException(
            "The battlefield menu's index in pt_tiles_Menu and its tile pointer cell are not named in the code; " +
            "call ServiceScreenImporter.ImportDiamondMenu(rom, menuIndex, pointerToTiles).");
}
