// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: the 2D nodes (CanvasItem, Node2D, Sprite2D, CanvasLayer, Control,
// ColorRect, Label), materials and shaders, fonts and text enums, and RenderingServer. Nothing is
// rendered: a canvas item's draw calls draw nothing.
namespace Godot;

/// <summary>A node that draws in 2D: visibility, z order, material, and its draw calls.</summary>
public class CanvasItem : Node
{
    private bool _visible = true;
    private bool _pendingUpdate;

    /// <summary>Whether the item (and so its children) is shown.</summary>
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value) RedrawSubtree(this);
        }
    }

    /// <summary>The z order among siblings' drawing; added to the parent's when <see cref="ZAsRelative"/>.</summary>
    public int ZIndex { get; set; }

    /// <summary>Whether <see cref="ZIndex"/> is relative to the parent's.</summary>
    public bool ZAsRelative { get; set; } = true;

    /// <summary>The material (shader) the item is drawn with.</summary>
    public Material? Material { get; set; }

    /// <summary>The tint of this item only (not its children).</summary>
    public Color SelfModulate { get; set; } = new(1, 1, 1, 1);

    /// <summary>Where the item's draw calls are made; called at the frame's deferred flush after
    /// <see cref="QueueRedraw"/>, while the item is visible in the tree.</summary>
    public virtual void _Draw()
    {
    }

    /// <summary>True when the item is in the tree and visible, and so are its canvas item parents; above
    /// the topmost of them, the nearest canvas layer's visibility decides (visible when there is none).</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree() || !_visible) return false;
        Node? node = GetParent();
        for (; node is CanvasItem item; node = node.GetParent())
            if (!item._visible) return false;
        for (; node is not null; node = node.GetParent())
            if (node is CanvasLayer layer) return layer.Visible;
        return true;
    }

    /// <summary>Asks for a redraw: _Draw runs at the frame's deferred flush, once however often this is called.</summary>
    public void QueueRedraw()
    {
        if (!IsInsideTree() || _pendingUpdate) return;
        _pendingUpdate = true;
        MessageQueue.Push(RedrawCallback);
    }

    /// <summary>Draws nothing here (the engine draws an arc).</summary>
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false)
    {
    }

    /// <summary>Draws nothing here (the engine draws a circle).</summary>
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false)
    {
    }

    /// <summary>Draws nothing here (the engine draws a polygon of one colour, optionally textured).</summary>
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null)
    {
    }

    /// <summary>Draws nothing here (the engine draws a rectangle, filled or outlined).</summary>
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false)
    {
    }

    /// <summary>Draws nothing here (the engine draws a text).</summary>
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
    }

    /// <summary>Draws nothing here (the engine draws a texture at a position).</summary>
    public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null)
    {
    }

    /// <summary>Draws nothing here (the engine draws a texture into a rectangle).</summary>
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false)
    {
    }

    /// <inheritdoc/>
    private protected override void EnteredTree() => QueueRedraw();

    private void RedrawCallback()
    {
        if (IsInsideTree() && IsVisibleInTree()) _Draw();
        _pendingUpdate = false;
    }

    /// <summary>Queues a redraw of the item and of the canvas items below it whose visibility it passes on
    /// (its canvas item children, theirs, and so on).</summary>
    internal static void RedrawSubtree(Node node)
    {
        if (node is CanvasItem item) item.QueueRedraw();
        foreach (Node child in node.GetChildren())
            if (child is CanvasItem) RedrawSubtree(child);
    }
}

/// <summary>A canvas item with a position and scale.</summary>
public class Node2D : CanvasItem
{
    /// <summary>Position relative to the parent.</summary>
    public Vector2 Position { get; set; }

    /// <summary>Scale relative to the parent.</summary>
    public Vector2 Scale { get; set; } = new(1, 1);
}

/// <summary>A node showing a texture (or a region of it).</summary>
public class Sprite2D : Node2D
{
    /// <summary>The texture shown.</summary>
    public Texture2D? Texture { get; set; }

    /// <summary>Whether the texture is centred on the position (else its top-left is there).</summary>
    public bool Centered { get; set; } = true;

    /// <summary>Mirrors the texture horizontally.</summary>
    public bool FlipH { get; set; }

    /// <summary>Mirrors the texture vertically.</summary>
    public bool FlipV { get; set; }

    /// <summary>Shows only <see cref="RegionRect"/> of the texture.</summary>
    public bool RegionEnabled { get; set; }

    /// <summary>The region of the texture shown when <see cref="RegionEnabled"/>.</summary>
    public Rect2 RegionRect { get; set; }
}

/// <summary>A drawing layer above or below the default canvas; its children draw in its order.</summary>
public class CanvasLayer : Node
{
    /// <summary>The layer's order (higher draws on top).</summary>
    public int Layer { get; set; } = 1;

    private bool _visible = true;

    /// <summary>Whether the layer's items are shown; showing it redraws them.</summary>
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value)
                foreach (Node child in GetChildren())
                    if (child is CanvasItem) CanvasItem.RedrawSubtree(child);
        }
    }
}

/// <summary>A user-interface item with a rectangle.</summary>
public class Control : CanvasItem
{
    /// <summary>How the control takes mouse events.</summary>
    public enum MouseFilterEnum : long
    {
        /// <summary>Takes the event and stops it.</summary>
        Stop = 0,
        /// <summary>Takes the event and passes it on.</summary>
        Pass = 1,
        /// <summary>Ignores mouse events.</summary>
        Ignore = 2,
    }

    /// <summary>Anchor presets.</summary>
    public enum LayoutPreset : long
    {
        /// <summary>Fills the parent.</summary>
        FullRect = 15,
    }

    /// <summary>Top-left position relative to the parent.</summary>
    public Vector2 Position { get; set; }

    /// <summary>Width and height.</summary>
    public Vector2 Size { get; set; }

    /// <summary>How the control takes mouse events.</summary>
    public MouseFilterEnum MouseFilter { get; set; }

    /// <summary>Sets the anchors to a preset: here nothing is laid out, so the preset is dropped.</summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
    }

    /// <summary>Overrides a theme font size, such as "font_size": here no text is drawn, so the size is dropped.</summary>
    public void AddThemeFontSizeOverride(StringName name, int fontSize)
    {
    }
}

/// <summary>A rectangle of one colour.</summary>
public class ColorRect : Control
{
    /// <summary>The fill colour.</summary>
    public Color Color { get; set; } = new(1, 1, 1, 1);
}

/// <summary>A control showing a text.</summary>
public class Label : Control
{
    /// <summary>The text shown.</summary>
    public string Text { get; set; } = "";

    /// <summary>How the text wraps.</summary>
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

/// <summary>How a text line is aligned.</summary>
public enum HorizontalAlignment : long
{
    /// <summary>Left-aligned.</summary>
    Left = 0,
    /// <summary>Centred.</summary>
    Center = 1,
}

/// <summary>The text server's option enums.</summary>
public class TextServer : GodotObject
{
    /// <summary>How text wraps.</summary>
    public enum AutowrapMode : long
    {
        /// <summary>No wrapping.</summary>
        Off = 0,
        /// <summary>Wraps at word boundaries, or anywhere when a word does not fit.</summary>
        WordSmart = 3,
    }

    /// <summary>How justified text is stretched.</summary>
    [Flags]
    public enum JustificationFlag : long
    {
        /// <summary>None.</summary>
        None = 0,
        /// <summary>By kashida.</summary>
        Kashida = 1,
        /// <summary>Between words.</summary>
        WordBound = 2,
    }

    /// <summary>Text direction.</summary>
    public enum Direction : long
    {
        /// <summary>From the content.</summary>
        Auto = 0,
    }

    /// <summary>Text orientation.</summary>
    public enum Orientation : long
    {
        /// <summary>Horizontal.</summary>
        Horizontal = 0,
    }
}

/// <summary>A font (no glyphs here: text is not drawn).</summary>
public class Font : Resource
{
}

/// <summary>The theme defaults.</summary>
public static class ThemeDB
{
    /// <summary>The font used when no theme gives one.</summary>
    public static Font FallbackFont { get; set; } = new();
}

/// <summary>A material: how an item is drawn.</summary>
public class Material : Resource
{
}

/// <summary>A shader program (loaded with <see cref="GD.Load{T}"/>).</summary>
public class Shader : Resource
{
}

/// <summary>A material of a shader and the values of its uniforms.</summary>
public class ShaderMaterial : Material
{
    /// <summary>The shader.</summary>
    public Shader? Shader { get; set; }

    /// <summary>Sets the uniform <paramref name="param"/>: here nothing is rendered, so the value is dropped.</summary>
    public void SetShaderParameter(StringName param, Variant value)
    {
    }
}

/// <summary>The renderer. Nothing is rendered here; a draw only raises the post-draw event.</summary>
public static class RenderingServer
{
    /// <summary>The renderer object, for its events.</summary>
    public static RenderingServerInstance Singleton { get; } = new();

    /// <summary>Draws a frame now: here, raises <see cref="RenderingServerInstance.FramePostDraw"/>.</summary>
    public static void ForceDraw(bool swapBuffers = true, double frameStep = 0) => Singleton.RaiseFramePostDraw();
}

/// <summary>The renderer object.</summary>
public class RenderingServerInstance : GodotObject
{
    /// <summary>Raised after each frame is drawn.</summary>
    public event Action? FramePostDraw;

    /// <summary>Raises <see cref="FramePostDraw"/>.</summary>
    internal void RaiseFramePostDraw() => FramePostDraw?.Invoke();
}
