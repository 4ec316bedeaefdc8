using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Everything the member-status screen draws, at the ROM's sizes and indices.
/// </summary>
/// <remarks>
/// The portrait and its two highlight arrows live in the base tiles, which this
/// set also carries.
/// </remarks>
public sealed record MemberScreenGraphics(
	ImmutableArray<MapTile> StatusWindow,
	ImmutableArray<MapTile> PortraitWindow,
	ImmutableArray<MapTile> PortraitWindowMirrored,
	ImmutableArray<MapTile> KillDefeatWindow,
	ImmutableArray<MapTile> GoldWindow,
	ImmutableArray<MapTile> SpellLevelIndicators,
	TileSet HighlightTiles)
{
	/// <summary>The status window's width, in tiles.</summary>
	public const int StatusWidth = 21;

	/// <summary>The status window's height, in tiles.</summary>
	public const int StatusHeight = 26;

	/// <summary>The portrait window's width, in tiles.</summary>
	public const int PortraitWidth = 8;

	/// <summary>The portrait window's height, in tiles.</summary>
	public const int PortraitHeight = 10;

	/// <summary>The kill/defeat window's width, in tiles.</summary>
	public const int KillDefeatWidth = 8;

	/// <summary>The kill/defeat window's height, in tiles.</summary>
	public const int KillDefeatHeight = 12;

	/// <summary>The gold window's width, in tiles.</summary>
	public const int GoldWidth = 8;

	/// <summary>The gold window's height, in tiles.</summary>
	public const int GoldHeight = 4;

	/// <summary>The spell-level window's width, in tiles.</summary>
	public const int SpellLevelWidth = 6;

	/// <summary>The portrait's first tile in the base tiles.</summary>
	public const int PortraitFirstTile = 1984;

	/// <summary>The highlight arrows' first tile in the base tiles.</summary>
	public const int HighlightFirstTile = 1472;
}
