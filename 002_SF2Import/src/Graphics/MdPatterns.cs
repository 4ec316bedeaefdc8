namespace SF2.Import.Graphics;

/// <summary>
/// The size of one Mega Drive pattern: an 8x8 tile, unpacked to one byte per pixel.
/// </summary>
public static class MdPatterns
{
    /// <summary>Pixels across one pattern.</summary>
    public const int TileWidth = 8;

    /// <summary>Pixel rows in one pattern.</summary>
    public const int TileHeight = 8;

    /// <summary>Pixels in one pattern, and so bytes at one byte per pixel.</summary>
    public const int TilePixels = TileWidth * TileHeight;
}
