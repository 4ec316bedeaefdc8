using Godot;
using SF2.Core.Data.Graphics;
using SF2.Host.Battle;

namespace SF2.Host;

/// <summary>The dialogue window's wait arrow: one tile at the window's bottom right, tile (29, 25) of the screen.</summary>
public static class WaitArrowSprite
{
    /// <summary>The arrow's tile in the base tiles.</summary>
    const int ArrowTile = 100;

    /// <summary>Where the arrow is drawn, in screen pixels.</summary>
    static readonly Vector2 Place = new(29 * 8, 25 * 8);

    static (BattleUiGraphics Ui, Palette Palette, ImageTexture Texture)? _cached;

    /// <summary>Draws the arrow on <paramref name="canvas"/> in <paramref name="palette"/>.</summary>
    public static void Draw(CanvasItem canvas, BattleUiGraphics ui, Palette palette)
    {
        if (_cached is not { } cached || !ReferenceEquals(cached.Ui, ui) || !cached.Palette.Equals(palette))
        {
            var arrow = new TileWindow(1, 1);
            arrow.Put(0, 0, ArrowTile);
            cached = (ui, palette, arrow.Render(ui, palette));
            _cached = cached;
        }
        canvas.DrawTexture(cached.Texture, Place);
    }
}
