using System.Collections.Immutable;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the member-status screen's window layouts and highlight tiles, and the menu that
/// the battlefield opens when no unit is chosen.
/// </summary>
/// <remarks>
/// The code names no address for any of the member screen's layouts or its highlight
/// tiles, and neither the index in <c>pt_tiles_Menu</c> nor the tile pointer cell of the
/// battlefield menu, so both readers return blank art of the shape their callers read
/// instead of reading the ROM. A diamond menu whose index and cell are known is read with
/// <see cref="ServiceScreenImporter.ImportDiamondMenu(RomImage, int, uint)"/>.
/// </remarks>
public static class MemberScreenImporter
{
    /// <summary>
    /// Spell levels run from 1 to 4 (<c>SpellEntry.Level</c>), and the member screen's spell
    /// list reads <see cref="MemberScreenGraphics.SpellLevelWidth"/> indicator tiles per level.
    /// </summary>
    private const int SpellLevels = 4;

    /// <summary>
    /// The row highlight is drawn as a 4x2 sprite from tile 0, so tiles 0 to 7 are read.
    /// </summary>
    private const int HighlightTileCount = 8;

    /// <summary>
    /// The member screen's status, portrait, kill/defeat, gold and spell-level layouts and
    /// its highlight tiles. No address for them is in the code, so every layout is blank
    /// (tile 0 in every cell) at the window's size, and the highlight tiles are blank.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static MemberScreenGraphics Import(RomImage rom) => new(
        BlankLayout(MemberScreenGraphics.StatusWidth * MemberScreenGraphics.StatusHeight),
        BlankLayout(MemberScreenGraphics.PortraitWidth * MemberScreenGraphics.PortraitHeight),
        BlankLayout(MemberScreenGraphics.PortraitWidth * MemberScreenGraphics.PortraitHeight),
        BlankLayout(MemberScreenGraphics.KillDefeatWidth * MemberScreenGraphics.KillDefeatHeight),
        BlankLayout(MemberScreenGraphics.GoldWidth * MemberScreenGraphics.GoldHeight),
        BlankLayout(SpellLevels * MemberScreenGraphics.SpellLevelWidth),
        TileSet.FromPacked4Bpp(new byte[HighlightTileCount * TileSet.PackedBytesPerTile]));

    /// <summary>
    /// The battlefield menu. Its index in <c>pt_tiles_Menu</c> and its tile pointer cell are
    /// not named in the code, so this is a blank diamond menu: eight blank tile sets and four
    /// empty names.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static BattlefieldMenuGraphics ImportBattlefieldMenu(RomImage rom) =>
        ServiceScreenImporter.BlankDiamondMenu();

    /// <summary><paramref name="count"/> cells of tile 0, no flip, no priority, palette row 0.</summary>
    private static ImmutableArray<MapTile> BlankLayout(int count) => [.. new MapTile[count]];
}
