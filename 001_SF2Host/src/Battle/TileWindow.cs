using Godot;
using SF2.Core.Data.Graphics;
using TileSet = SF2.Core.Data.Graphics.TileSet;

namespace SF2.Host.Battle;

/// <summary>A window built of tiles, that the battle, member, item and service windows draw in.</summary>
/// <remarks>
/// A cell nothing was written to stays empty and draws transparent. Writes outside the window are
/// dropped, so a text longer than its window is cut at the edge. Besides its tiles a window may carry
/// single pixels (the mini-status bars), drawn over the tiles in the window's palette.
/// </remarks>
public sealed class TileWindow
{
    readonly MapTile?[] _cells;
    readonly List<(int X, int Y, int Index)> _pixels = new();

    /// <summary>An empty window of <paramref name="width"/> by <paramref name="height"/> tiles.</summary>
    public TileWindow(int width, int height)
    {
        Width = width;
        Height = height;
        _cells = new MapTile?[width * height];
    }

    /// <summary>The width in tiles.</summary>
    public int Width { get; }

    /// <summary>The height in tiles.</summary>
    public int Height { get; }

    /// <summary>The tile at a cell; null for a cell never written or one outside the window.</summary>
    public MapTile? this[int x, int y] => Inside(x, y) ? _cells[y * Width + x] : null;

    /// <summary>The pixels laid over the tiles: window pixel coordinates and a palette index.</summary>
    public IReadOnlyList<(int X, int Y, int Index)> Pixels => _pixels;

    bool Inside(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    /// <summary>Writes a tile, as a layout gives it, to a cell.</summary>
    public void Put(int x, int y, MapTile tile)
    {
        if (Inside(x, y)) _cells[y * Width + x] = tile;
    }

    /// <summary>Writes tile <paramref name="tile"/>, mirrored as asked, to a cell.</summary>
    public void Put(int x, int y, int tile, bool hflip = false, bool vflip = false)
        => Put(x, y, new MapTile(tile, hflip, vflip, false, 0));

    /// <summary>
    /// The window's frame: corner tiles at the four corners, border tiles along the edges (each
    /// mirrored to its side) and blank tiles inside.
    /// </summary>
    public void Frame()
    {
        int right = Width - 1, bottom = Height - 1;
        for (int y = 0; y <= bottom; y++)
            for (int x = 0; x <= right; x++)
            {
                bool left = x == 0, top = y == 0, last = x == right, low = y == bottom;
                if ((left || last) && (top || low)) Put(x, y, BattleUiGraphics.Corner, last, low);
                else if (top || low) Put(x, y, BattleUiGraphics.HorizontalBorder, false, low);
                else if (left || last) Put(x, y, BattleUiGraphics.VerticalBorder, last, false);
                else Put(x, y, BattleUiGraphics.Space);
            }
    }

    /// <summary>Writes a text from (<paramref name="x"/>, <paramref name="y"/>); returns the column after it.</summary>
    public int Text(int x, int y, string text) => this.Write(x, y, text);

    /// <summary>Writes a number right-aligned in <paramref name="digits"/> columns; returns the column after it.</summary>
    public int Number(int x, int y, long value, int digits) => this.WriteNumber(x, y, value, digits);

    /// <summary>Sets one pixel of the window, in window pixels, to palette index <paramref name="index"/>.</summary>
    public void Pixel(int x, int y, int index) => _pixels.Add((x, y, index));

    /// <summary>
    /// The window as a picture in <paramref name="palette"/>; tiles past the base set are read from
    /// <paramref name="tiles"/> (a menu's own tiles).
    /// </summary>
    public ImageTexture Render(BattleUiGraphics ui, Palette palette, TileSet? tiles = null)
        => MemberRender.Window(this, ui, palette, menuTiles: tiles);

    /// <summary>
    /// A sprite of <paramref name="width"/> by <paramref name="height"/> tiles taken from
    /// <paramref name="tiles"/> from tile <paramref name="first"/> on, column by column as the
    /// console lays out a sprite's tiles, index 0 transparent.
    /// </summary>
    public static ImageTexture Sprite(TileSet tiles, int first, int width, int height, Palette palette)
    {
        var image = Image.CreateEmpty(width * 8, height * 8, false, Image.Format.Rgba8);
        image.Fill(new Color(0, 0, 0, 0));
        for (int column = 0; column < width; column++)
            for (int row = 0; row < height; row++)
            {
                ReadOnlySpan<byte> tile = tiles.Tile(first + column * height + row);
                for (int py = 0; py < 8; py++)
                    for (int px = 0; px < 8; px++)
                    {
                        byte index = tile[py * 8 + px];
                        if (index == 0) continue;
                        var (r, g, b) = palette[index].ToRgb8();
                        image.SetPixel(column * 8 + px, row * 8 + py, Color.Color8(r, g, b));
                    }
            }
        return ImageTexture.CreateFromImage(image);
    }
}
