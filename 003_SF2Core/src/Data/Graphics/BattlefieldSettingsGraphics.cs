using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>Graphics for the field settings menu (<c>moveMenu</c>).</summary>
public sealed record BattlefieldSettingsGraphics(
	ImmutableArray<MapTile> Window,
	TileSet HighlightTiles)
{
	/// <summary>
	/// The window is 19 by 9 and is drawn with its top-left at (7,18).
	/// </summary>
	public const int Width = 19;
	public const int Height = 9;
	public const int X = 7;
	public const int Y = 18;

	/// <summary>The first tile of the highlight art.</summary>
	public const int HighlightFirstTile = 1472;
}
