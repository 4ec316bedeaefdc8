namespace SF2.Core.Data.Graphics;

/// <summary>
/// One tile-updating command of an animated map tileset.
/// </summary>
/// <param name="SourceTile">
/// The first frame tile which is copied into the draw buffer.
/// </param>
/// <param name="TileCount">The number of consecutive tiles copied.</param>
/// <param name="DestinationTile">The first draw-buffer tile to receive them.</param>
/// <param name="Frames">The ticks before the next step fires.</param>
public readonly record struct TileAnimationStep(
	int SourceTile,
	int TileCount,
	int DestinationTile,
	int Frames);
