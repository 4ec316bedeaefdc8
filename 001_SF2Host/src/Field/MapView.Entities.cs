using Godot;
using SF2.Core.Data.Graphics;
using SF2.Core.Field;

namespace SF2.Host.Field;

public sealed partial class MapView
{
    /// <summary>Blink animation: the counter's start value and the threshold it is compared against.</summary>
    private const int BlinkCounterStart = 2, BlinkThreshold = 1;

    /// <summary>Sprite orientation values: the mask, left, flipped and right.</summary>
    private const int OrientationMask = 3, OrientationLeft = 1, OrientationFlipped = 2, OrientationRight = 3;

    /// <summary>
    /// Without Presentation, an entity shows at its cell times 384, in camera units, with its own
    /// facing.
    /// </summary>
    public (int X, int Y, int Facing) PresentationOf(int slot)
        => Presentation?.Invoke(slot)
           ?? (_field.Entities[slot].X * 384, _field.Entities[slot].Y * 384, _field.Entities[slot].Facing);

    /// <summary>
    /// Whether a position, in camera units, lands in the view: the sprite's top-left pixel within
    /// the 256 by 224 view, widened by <see cref="SpriteOffset"/> pixels on every side.
    /// </summary>
    public bool OnScreen(int x, int y)
    {
        (int sx, int sy) = ScreenOf(x, y);
        return sx >= -SpriteOffset && sx < ViewWidth + SpriteOffset && sy >= -SpriteOffset && sy < ViewHeight + SpriteOffset;
    }

    /// <summary>
    /// A position's top-left pixel on the screen: the map plane's origin off it, and the 8 rows
    /// the compose shifts the picture by.
    /// </summary>
    private (int X, int Y) ScreenOf(int x, int y) =>
        ((x - Camera.MapPlaneX) >> 4, ((y - Camera.MapPlaneY) >> 4) - DisplayOffsetY);

    /// <summary>
    /// Puts every slot's sprite where it is presented: its frame for the facing, animation
    /// counter, look and orientation, its tint, and its blink. During a slide the sprites are the
    /// slide's snapshot, on the resident picture moved back with it.
    /// </summary>
    private void ShowEntities()
    {
        // The blink counts down from BlinkCounterStart; a blinking sprite shows above the threshold.
        if (--_blinkPhase <= 0) _blinkPhase = BlinkCounterStart;
        long traceFrame = TraceFrame?.Invoke() ?? CameraFrame;
        if (_spriteTrace && traceFrame != _spriteTraceFrame)
        {
            _spriteTraceFrame = traceFrame;
            _spriteTraced.Clear();
        }
        for (var slot = 0; slot < EntitySlots; slot++)
        {
            // A slot that appeared after the load has no node and is not drawn.
            if (_nodes[slot] is not { } node) continue;
            FieldEntity row = EntityView?.Invoke(slot) ?? _field.Entities[slot];
            bool present = Presence?.Invoke(slot) ?? row.Present;
            // Special sprites are not drawn by this view.
            if (!present || row.Sprite >= MapSprite.SpecialsStart)
            {
                node.Visible = false;
                continue;
            }
            (int x, int y, int facing) = Slide is { } slide ? slide.Sprites(slot) : PresentationOf(slot);
            (int sx, int sy) = Slide is { } moving ? SlideScreenOf(moving, x, y) : ScreenOf(x, y);
            // The walk's or the scene's counter when they keep one, else the view's own.
            int counter = AnimationCounter?.Invoke(slot) ?? -1;
            if (counter < 0)
            {
                counter = _counters[slot];
                if (++_counters[slot] > 30) _counters[slot] = 0;
            }
            else
            {
                SpriteDrawn?.Invoke(slot);
            }
            // The side row faces left; facing 0 (right) mirrors it.
            int variant = facing switch { 1 => 0, 3 => 2, _ => 1 };
            int orientation = row.Look.Orientation & OrientationMask;
            int frame = counter is >= 15 and <= 30 ? 1 : 0;
            node.Texture = FrameTexture(row.Sprite, variant, frame, orientation, row.Look.Immersed, row.Look.Ghost);
            node.FlipH = facing == 0;
            node.FlipV = orientation == OrientationFlipped;
            node.Position = new Vector2(sx, sy);
            node.SelfModulate = Tint?.Invoke(slot) ?? Colors.White;
            node.Visible = !row.Look.Blinking || _blinkPhase > BlinkThreshold;
            if (_spriteTrace && _spriteTraced.Add(slot))
                GD.Print($"FIELD SPRITE f{traceFrame} slot {slot}: sprite {row.Sprite} at ({x},{y}) facing {facing} screen ({sx},{sy}) " +
                         $"counter {counter} frame {frame} orientation {orientation} visible {node.Visible}");
        }
    }

    /// <summary>
    /// A snapshot sprite's pixel during a slide: against the resident map's old plane, moved back
    /// with the resident picture by the slide's <see cref="ScrollSlide.OldShift"/>.
    /// </summary>
    private (int X, int Y) SlideScreenOf(ScrollSlide slide, int x, int y)
    {
        bool mapOnA = Camera.MapOnA;
        int sx = (x - (mapOnA ? slide.OldPlaneAX : slide.OldPlaneBX)) >> 4;
        int sy = ((y - (mapOnA ? slide.OldPlaneAY : slide.OldPlaneBY)) >> 4) - DisplayOffsetY;
        int shift = slide.OldShift;
        return slide.Direction switch
        {
            FieldDirection.Right => (sx + shift, sy),
            FieldDirection.Left => (sx - shift, sy),
            FieldDirection.Up => (sx, sy + shift),
            _ => (sx, sy - shift),
        };
    }
}
