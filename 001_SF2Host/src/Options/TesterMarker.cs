namespace SF2.Host.Options;

using Godot;

// the tester's corner mark: while TesterApples is on, a "TESTER" tag on a dark
// band in the screen's top-right corner, drawn above every scene.
public partial class TesterMarker : Node2D
{
    /// <summary>
    /// Unused by the drawing below, which places the band at fixed coordinates.
    /// </summary>
    const int ViewWidth = 256;

    public TesterMarker()
    {
        // A high ZIndex draws the tag over sibling nodes with lower indices.
        ZIndex = 4000;
        Visible = HostOptions.State.TesterApples;
    }

    public void Refresh()
    {
        Visible = HostOptions.State.TesterApples;
        // Godot caches what _Draw produced, so a redraw must be queued after toggling.
        QueueRedraw();
    }

    public override void _Draw()
    {
        Font font = ThemeDB.FallbackFont;
        // a 38x10 band, three quarters opaque, with the tag in red on it
        DrawRect(new Rect2(217f, 1f, 38f, 10f), new Color(0f, 0f, 0f, 0.75f), true);
        DrawString(font, new Vector2(219f, 9f), "TESTER", HorizontalAlignment.Left, -1, 8,
            new Color(1f, 0.35f, 0.25f, 1f));
    }
}
