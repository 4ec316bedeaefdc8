/*
 * Renders a portrait into an indexed image. For each of the 6×8 visible tile positions it picks a
 * tile from an 8-tile-wide sheet, applies any eye and mouth swaps whose flags are set, and copies
 * that tile's pixels into place.
 */
using System.Collections.Immutable;
namespace SF2.Core.Data.Graphics;

public readonly record struct PortraitTileSwap(int X, int Y, int AltX, int AltY);

public sealed record PortraitGraphics(
    int Index,
    TileSet Tiles,
    Palette Palette,
    System.Collections.Immutable.ImmutableArray<PortraitTileSwap> Eyes,
    System.Collections.Immutable.ImmutableArray<PortraitTileSwap> Mouth)
{
    public const int SheetWidth = 8;
    public const int Height = 8;
    public const int VisibleWidth = 6;
    public const int TileCount = SheetWidth * Height;

    public IndexedImage Render(bool eyesAlternate = false, bool mouthAlternate = false)
    {
        // For each portrait tile (by position) which sheet piece is shown: default 1:1, each
        // expression region swapped to its alternate while its flag is set.
        var shown = new int[VisibleWidth * Height];
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < VisibleWidth; x++)
                shown[y * VisibleWidth + x] = y * SheetWidth + x;
        }

        var regions = new (System.Collections.Immutable.ImmutableArray<PortraitTileSwap> Swaps, bool On)[]
        {
            (Eyes, eyesAlternate), (Mouth, mouthAlternate),
        };
        foreach (var (swaps, on) in regions)
        {
            if (!on) continue;
            foreach (var swap in swaps)
            {
                if (swap.X >= VisibleWidth || swap.Y >= Height) continue; // defensive
                // For example, a swap at (2, 3) with alternate (7, 1) replaces sheet tile 26 with
                // 15. Mouth swaps are applied after eye swaps, so a position listed in both shows
                // the mouth's alternate.
                shown[swap.Y * VisibleWidth + swap.X] = swap.AltY * SheetWidth + swap.AltX;
            }
        }

        const int width = VisibleWidth * TileSet.TileSize;
        const int height = Height * TileSet.TileSize;
        var pixels = new byte[width * height];
        for (var ty = 0; ty < Height; ty++)
        {
            for (var tx = 0; tx < VisibleWidth; tx++)
            {
                var tile = Tiles.Tile(shown[ty * VisibleWidth + tx]);
                for (var y = 0; y < TileSet.TileSize; y++)
                {
                    for (var x = 0; x < TileSet.TileSize; x++)
                        pixels[((ty * TileSet.TileSize + y) * width) + tx * TileSet.TileSize + x] = tile[y * TileSet.TileSize + x];
                }
            }
        }
        return new IndexedImage(width, height, pixels.ToArray().ToImmutableArray());
    }
}
