using Godot;
using SF2.Host.Battle;

namespace SF2.Host;

/// <summary>
/// What a screen draws on: a black backdrop under it, and its own picture on canvas layer 10,
/// above the world.
/// </summary>
public static class ScreenLayers
{
    /// <summary>Fills the <paramref name="width"/> by <paramref name="height"/> view under <paramref name="screen"/> with black.</summary>
    public static void BlackBackdrop(Node screen, int width, int height) =>
        screen.AddChild(new DrawNode
        {
            ZIndex = -10,
            OnDraw = canvas => canvas.DrawRect(new Rect2(0, 0, width, height), Colors.Black, true),
        });

    /// <summary>A node on canvas layer 10 under <paramref name="screen"/>, drawn by <paramref name="draw"/>.</summary>
    public static DrawNode Hud(Node screen, Action<CanvasItem> draw)
    {
        // Layer 10 puts the HUD above the map, which lives on the default canvas.
        var layer = new CanvasLayer { Layer = 10 };
        var hud = new DrawNode { OnDraw = draw };
        layer.AddChild(hud);
        screen.AddChild(layer);
        return hud;
    }
}
