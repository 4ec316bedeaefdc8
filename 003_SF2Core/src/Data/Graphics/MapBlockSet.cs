using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>One tile of a map block.</summary>
public readonly record struct MapTile(
    int TileIndex, bool HFlip, bool VFlip,
    bool Priority, int Palette);

/// <summary>A set of blocks, each block 3x3 tiles, in block order.</summary>
public sealed class MapBlockSet
{
    public const int BlockSize = 3;
    public const int TilesPerBlock = BlockSize * BlockSize;

    private readonly ImmutableArray<MapTile> _tiles;

    public MapBlockSet(ImmutableArray<MapTile> tiles)
    {
        // An empty array is allowed and gives zero blocks, but a partial trailing block is
        // rejected, so every valid block has all nine tiles.
        if (tiles.IsDefault || tiles.Length % TilesPerBlock != 0)
            throw new ArgumentException(
                $"A block set is a multiple of {TilesPerBlock} tiles, got {tiles.Length}.",
                nameof(tiles));
        _tiles = tiles;
    }

    public int BlockCount => _tiles.Length / TilesPerBlock;
    public ReadOnlySpan<MapTile> Tiles => _tiles.AsSpan();

    /// <summary>The tile at a block's inner position (x right, y down).</summary>
    public MapTile Tile(int block, int x, int y)
    {
        // The unsigned cast rejects negative block indices along with those past the end.
        if ((uint)block >= (uint)BlockCount)
            throw new ArgumentOutOfRangeException(nameof(block));
        if ((uint)x >= BlockSize)
            throw new ArgumentOutOfRangeException(nameof(x));
        if ((uint)y >= BlockSize)
            throw new ArgumentOutOfRangeException(nameof(y));
        // Tiles run row by row within a block: block 2, x 1, y 2 reads index 18 + 6 + 1 = 25.
        return _tiles[block * TilesPerBlock + y * BlockSize + x];
    }
}
