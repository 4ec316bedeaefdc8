namespace SF2.Core.Data.Graphics;

/// <summary>
/// The battlefield's overview of the whole area, decompressed and laid out as
/// the 8x8 tiles the ROM stores it as.
/// </summary>
/// <remarks>
/// The ROM makes one tile per two-by-two group of blocks, taking a 4x4-pixel
/// corner of each block's centre tile; an area of more than 0x600 blocks is cut
/// down in height. The pixel data is the ROM's, at the map window's indices.
/// </remarks>
public sealed class Minimap
{
	/// <summary>The largest area side the ROM's tables allow, in tiles.</summary>
	public const int MaxSide = 47;

	/// <summary>The side of a block, in pixels.</summary>
	public const int BlockPixels = 4;

	/// <summary>The side of a tile, in pixels.</summary>
	public const int TilePixels = 8;

	/// <summary>The number of tiles the minimap may use.</summary>
	public const int MaxTiles = 384;
	private const int BlockMask = 1023;
	private const int TileMask = 2047;
	private const int FirstMapTile = 256;
	private const int ReplacementTile = 255;

	private readonly byte[] _pixels;

	private Minimap(int blocksWide, int blocksHigh, int tilesWide, int tilesHigh, byte[] pixels)
	{
		SideX = blocksWide;
		SideY = blocksHigh;
		TilesWide = tilesWide;
		TilesHigh = tilesHigh;
		_pixels = pixels;
	}

	/// <summary>The area's width less one, in blocks.</summary>
	public int SideX { get; }

	/// <summary>The area's height less one, in blocks.</summary>
	public int SideY { get; }

	/// <summary>The minimap's width, in tiles.</summary>
	public int TilesWide { get; }

	/// <summary>The minimap's height, in tiles.</summary>
	public int TilesHigh { get; }

	/// <summary>The overview window's width, in metatiles.</summary>
	public int WindowWidth => (SideX >> 1) + 3;

	/// <summary>The overview window's height, in metatiles.</summary>
	public int WindowHeight => (SideY >> 1) + 3;

	/// <summary>The minimap's width, in pixels.</summary>
	public int Width => TilesWide * TilePixels;

	/// <summary>The minimap's height, in pixels.</summary>
	public int Height => TilesHigh * TilePixels;

	/// <summary>The decompressed pixels, one per byte.</summary>
	public ReadOnlySpan<byte> Pixels => _pixels;

	/// <summary>Copies one of the minimap's 8x8 tiles out of the pixel data.</summary>
	public byte[] Tile(int index)
	{
		// The unsigned compare also rejects negative indices.
		if ((uint)index >= (uint)(TilesWide * TilesHigh))
			throw new ArgumentOutOfRangeException(nameof(index));

		var tileX = index % TilesWide;
		var tileY = index / TilesWide;
		var result = new byte[64];
		for (var row = 0; row < TilePixels; row++)
			for (var column = 0; column < TilePixels; column++)
				result[row * TilePixels + column] = _pixels[
					(tileY * TilePixels + row) * Width + tileX * TilePixels + column];
		return result;
	}

	/// <summary>
	/// The overview window's top-left corner: half of 32 minus the window's
	/// width, and half of 28 minus its height.
	/// </summary>
	public (int X, int Y) WindowPosition => (32 - WindowWidth >> 1, 28 - WindowHeight >> 1);

	/// <summary>
	/// A party member's position in minimap pixels, before the window offset.
	/// </summary>
	/// <param name="entityX">The member's horizontal position.</param>
	/// <param name="entityY">Likewise, vertically.</param>
	public (int X, int Y) MarkerPixel(int entityX, int entityY)
	{
		// The shifts group as (SideX >> 2) << 3, so a SideX of 47 gives 88 and areaX is 32.
		var areaX = 120 - (SideX >> 2 << 3);
		var areaY = 103 - (SideY >> 2 << 3);
		return (entityX / 96 + areaX, entityY / 96 + areaY);
	}

	/// <summary>
	/// Builds the minimap of a map's area from its layout, taking a corner of
	/// the centre tile of every block.
	/// </summary>
	/// <remarks>
	/// The tile's index is the centre block's map graphic, except tile $100 is
	/// replaced by 255.
	/// </remarks>
	/// <param name="map">The map, for its metatiles.</param>
	/// <param name="layout">The area's blocks.</param>
	/// <param name="areaWidth">The area's width, in blocks.</param>
	/// <param name="areaHeight">The area's height.</param>
	/// <param name="baseTiles">
	/// The main-game tiles, indices below 256, which the minimap may name.
	/// </param>
	/// <param name="animation">The map tileset's running animation, if any.</param>
	public static Minimap Build(MapGraphics map, MapLayout layout, int areaWidth, int areaHeight,
		TileSet baseTiles, MapTileAnimationState? animation = null)
	{
		// SideX and SideY are one less than the area's sides, each capped at 47.
		var sideX = Math.Min(areaWidth - 1, MaxSide);
		var sideY = Math.Min(areaHeight - 1, MaxSide);
		// `&` binds looser than `-`, so the height less one is rounded down to a multiple of four.
		// For example, 48 by 48 blocks exceed 0x600, giving 1536 / 48 - 1 = 31, which is cut to
		// 28.
		if ((sideX + 1) * (sideY + 1) > 0x600)
			sideY = 0x600 / (sideX + 1) - 1 & 0x7FFC;

		// Each tile covers two-by-two blocks, so a side of 47 gives 24 tiles and a side of 28
		// gives 15.
		var tilesWide = (sideX >> 1) + 1;
		var tilesHigh = (sideY >> 1) + 1;
		// A minimap that is too large throws rather than being clipped.
		if (tilesWide * tilesHigh > MaxTiles)
			throw new NotSupportedException($"A minimap of {tilesWide} x {tilesHigh} " +
				$"tiles does not fit the ROM's {MaxTiles} tiles.");

		var width = tilesWide * TilePixels;
		var pixels = new byte[width * tilesHigh * TilePixels];
		// Block (i, j) of each group fills quadrant (i, j) of its tile, four pixels per side.
		for (var tileY = 0; tileY < tilesHigh; tileY++)
		for (var tileX = 0; tileX < tilesWide; tileX++)
		for (var j = 0; j < 2; j++)
		for (var i = 0; i < 2; i++)
		{
			var tile = CentreTile(map, layout, baseTiles, animation, 2 * tileX + i, 2 * tileY + j);
			for (var row = 0; row < 4; row++)
			for (var column = 0; column < 4; column++)
			{
				// Rows and columns below four take the top-left 4x4 corner of the 64-pixel centre
				// tile.
				pixels[(tileY * TilePixels + j * 4 + row) * width + tileX * TilePixels + i * 4 + column] =
					tile[row * TilePixels + column];
			}
		}

		return new(sideX, sideY, tilesWide, tilesHigh, pixels);
	}

	/// <summary>
	/// The centre tile of the block at (bx, by): a base tile, an animated tile
	/// or a map tileset tile.
	/// </summary>
	private static ReadOnlySpan<byte> CentreTile(MapGraphics map, MapLayout layout,
		TileSet baseTiles, MapTileAnimationState? animation, int bx, int by)
	{
		// Only the low 10 bits name the block, and only the low 11 bits name the graphic.
		var block = layout[bx, by].Block & BlockMask;
		var graphic = map.Blocks.Tile(block, 1, 1).TileIndex & TileMask;
		if (graphic == FirstMapTile)
			graphic = ReplacementTile;

		// Base tiles are tested before the animation, so a graphic that has a base tile is never
		// animated here. An index below 256 but past baseTiles falls through.
		if (graphic < FirstMapTile && graphic < baseTiles.TileCount)
			return baseTiles.Tile(graphic);

		// An animated tile shows its current frame; tested before the map tileset.
		if (animation is not null)
		{
			var replacement = animation.Replacement(graphic);
			if (!replacement.IsEmpty)
				return replacement;
		}

		// Anything else is a map tileset tile.
		var location = MapGraphics.LocateTile(graphic);
		// A tile found neither way throws rather than being drawn blank.
		if (location is not var (tileset, index) || map.Tilesets[tileset] is not { } set || index >= set.TileCount)
			throw new NotSupportedException($"Minimap block ({bx}, {by}): the centre tile " +
				$"${graphic:X} of block {block} is not a map tileset tile or a base tile.");

		return set.Tile(index);
	}
}
