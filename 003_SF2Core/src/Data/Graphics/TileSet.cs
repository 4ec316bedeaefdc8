using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>A tileset: a run of 8x8 tiles as palette indices 0..15, row-major within a
/// tile, tiles in index order.</summary>
public sealed class TileSet
{
    public const int TileSize = 8;
    public const int PixelsPerTile = TileSize * TileSize;
    /// <summary>
    /// 64 pixels at two per byte makes 32 bytes per tile.
    /// </summary>
    public const int PackedBytesPerTile = PixelsPerTile / 2;

    private readonly ImmutableArray<byte> _pixels;

    public TileSet(ImmutableArray<byte> pixels)
    {
        // IsDefault is checked first because reading Length on a default array throws.
        if (pixels.IsDefault || pixels.Length % PixelsPerTile != 0)
            throw new ArgumentException(
                $"Tile pixels must be a multiple of {PixelsPerTile} indices.", nameof(pixels));

        foreach (byte index in pixels)
            if (index > 15)
                throw new ArgumentException($"Palette index {index} is not 4-bit.", nameof(pixels));

        _pixels = pixels;
    }

    public int TileCount => _pixels.Length / PixelsPerTile;

    /// <summary>
    /// The tiles flattened: <see cref="TileCount"/> runs of <see cref="PixelsPerTile"/>,
    /// the first row of each tile first.
    /// </summary>
    public ReadOnlySpan<byte> Pixels => _pixels.AsSpan();

    /// <summary>One tile's indices, row-major.</summary>
    public ReadOnlySpan<byte> Tile(int tile)
    {
        // The uint cast rejects negative tiles in the same compare.
        if ((uint)tile >= (uint)TileCount) throw new ArgumentOutOfRangeException(nameof(tile));
        return _pixels.AsSpan(tile * PixelsPerTile, PixelsPerTile);
    }

    /// <summary>
    /// The tiles' own packed 4 bits per pixel: each byte is two pixels, the left one in the
    /// high nibble.
    /// </summary>
    public static TileSet FromPacked4Bpp(ReadOnlySpan<byte> packed)
    {
        if (packed.Length % PackedBytesPerTile != 0)
            throw new ArgumentException(
                $"Packed tile data must be a multiple of {PackedBytesPerTile} bytes, got {packed.Length}.",
                nameof(packed));

        // The capacity is exactly twice the input, which MoveToImmutable requires because it fails
        // unless Count equals Capacity.
        var pixels = ImmutableArray.CreateBuilder<byte>(packed.Length * 2);
        foreach (byte b in packed)
        {
            // For example, 0xA3 gives the left pixel 10 and the right pixel 3.
            pixels.Add((byte)(b >> 4));
            pixels.Add((byte)(b & 0x0F));
        }
        return new TileSet(pixels.MoveToImmutable());
    }
}
