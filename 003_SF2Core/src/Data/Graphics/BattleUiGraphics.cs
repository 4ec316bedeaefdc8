using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// The battle-UI tile assembly (kDrawBattleMiniStatusGfx / kBattleDiamondMenuLayout /
/// kBattleMenuDiamondNames / kBattleCursorHighlightGfx), with the mini-status
/// box resolved out of the double-pointer indexing.
/// </summary>
public sealed record BattleUiGraphics(TileSet BaseTiles, ImmutableArray<MapTile> MiniStatusHead,
    ImmutableArray<MapTile> MiniStatusBody, ImmutableArray<MapTile> MiniStatusTail,
    ImmutableArray<MapTile> DiamondLayout, ImmutableArray<TileSet> DiamondMenuTiles,
    ImmutableArray<string> BattleMenuNames, TileSet CursorTiles)
{
    public const int Space = 0x20;
    public const int Corner = 0x60;
    public const int HorizontalBorder = 0x61;
    public const int VerticalBorder = 0x70;

    /// <summary>
    /// This is the same first tile as BattleSelectionGraphics.MenuFirstTile, and the same 18×6 box
    /// as its Width and Height.
    /// </summary>
    public const int DiamondMenuFirstTile = 0x5C0;
    public const int DiamondMenuTileCount = 42;
    public const int DiamondWidth = 18;
    public const int DiamondHeight = 6;
    public const int MiniStatusHeight = 5;
    public const int CursorFirstTile = 0x680;
}
