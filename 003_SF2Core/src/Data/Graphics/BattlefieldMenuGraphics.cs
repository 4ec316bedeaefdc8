using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// What the battlefield loads beside each party member's sprites: one of three
/// pairs of diamond/regular menu tiles, and the name that picks between them.
/// </summary>
/// <param name="DiamondMenuTiles">
/// The menu tile sets, one per name.
/// </param>
/// <param name="Names">The names that pick between the tile sets.</param>
public sealed record BattlefieldMenuGraphics(
	ImmutableArray<TileSet> DiamondMenuTiles,
	ImmutableArray<string> Names);
