using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// One drawn image of indices into a palette line's sixteen colours — an inventory icon, and
/// the source a drawable bitmap is made from.
/// </summary>
public sealed class IndexedImage
{
    private readonly ImmutableArray<byte> _pixels;

    public IndexedImage(int width, int height, ImmutableArray<byte> pixels)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (pixels.IsDefault || pixels.Length != width * height)
            throw new ArgumentException(
                $"A {width}x{height} image has {width * height} pixels, got {pixels.Length}.",
                nameof(pixels));
        foreach (byte index in pixels)
            if (index > 15)
                throw new ArgumentException($"Palette index {index} is not 4-bit.", nameof(pixels));

        Width = width;
        Height = height;
        _pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>The pixels flattened left to right, top to bottom.</summary>
    public ReadOnlySpan<byte> Pixels => _pixels.AsSpan();

    /// <summary>
    /// Each axis is bounded separately, so an x past the width cannot wrap into the next row.
    /// </summary>
    public byte this[int x, int y]
    {
        get
        {
            if ((uint)x >= (uint)Width) throw new ArgumentOutOfRangeException(nameof(x));
            if ((uint)y >= (uint)Height) throw new ArgumentOutOfRangeException(nameof(y));
            // The index is row-major: in a 16-wide image, (3, 2) is index 35.
            return _pixels[y * Width + x];
        }
    }

    /// <summary>
    /// Sizes are compared first, so 8x4 and 4x8 images with the same pixels differ.
    /// </summary>
    public bool SequenceEqual(IndexedImage other) =>
        Width == other.Width && Height == other.Height && Pixels.SequenceEqual(other.Pixels);
}
