using System;
using System.Collections.Generic;
using Godot;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Field;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using Environment = System.Environment;

namespace SF2.Host.Field;

/// <summary>
/// The live field screen. The loaded area's 64x64 block picture is painted once at load and
/// repainted cell by cell where animated tiles change; two background planes and a foreground
/// plane show it through the camera, wrapping around the picture's edges, with the entities over it.
/// </summary>
public sealed partial class MapView : Node2D
{
    /// <summary>Z index of the field window in the scene order.</summary>
    public const int WindowZIndex = 1000;

    /// <summary>
    /// A block is 24 pixels square, so the 64-block picture is 64 * 24 = 1536 pixels across. Wrap
    /// and the compose loops rely on that product.
    /// </summary>
    public const int BlockPixels = 24;
    public const int MapPixels = 1536;

    private const int ViewWidth = 256;
    private const int ViewHeight = 224;
    private const int EntitySlots = 49;

    private const int SpriteOffset = 15;
    private const int DisplayOffsetY = 8;

    private readonly RomContent _content;
    private readonly GameState _state;
    private readonly FieldState _field;

    private readonly MapGraphics _map;
    /// <summary>
    /// Both pictures hold one palette index per pixel, row by row with a stride of MapPixels.
    /// PaintCell writes them in place.
    /// </summary>
    private readonly byte[] _picture = new byte[MapPixels * MapPixels];
    private readonly byte[] _foreground = new byte[MapPixels * MapPixels];

    /// <summary>The cells whose block holds an animated tile, repainted when the animation advances.</summary>
    private readonly List<int> _animatedCells = new();
    private readonly MapTileAnimationState? _animation;

    /// <summary>The <see cref="MapTileAnimationState.Version"/> the picture was painted at.</summary>
    private int _paintedVersion;

    /// <summary>
    /// Per-frame windows hold one byte per view pixel. Compose rebuilds them from the picture
    /// arrays.
    /// </summary>
    private readonly byte[] _pixelsA = new byte[ViewWidth * ViewHeight];
    private readonly byte[] _pixelsB = new byte[ViewWidth * ViewHeight];

    /// <summary>
    /// The top plane: per pixel, plane A's foreground where plane A is opaque, otherwise plane B's.
    /// </summary>
    private readonly byte[] _pixelsFront = new byte[ViewWidth * ViewHeight];
    private readonly byte[] _pixelsFrontA = new byte[ViewWidth * ViewHeight];
    private readonly byte[] _pixelsFrontB = new byte[ViewWidth * ViewHeight];
    private readonly ImageTexture _windowA;
    private readonly ImageTexture _windowB;
    private readonly ImageTexture _windowFront;
    private readonly Sprite2D _planeANode;
    private readonly Sprite2D _planeBNode;
    private readonly Sprite2D _planeFrontNode;
    private readonly ShaderMaterial _spriteMaterial;
    private readonly ShaderMaterial _planeBMaterial;
    private readonly Palette _basePalette;
    private Palette? _paletteOverride;

    private readonly Sprite2D?[] _nodes = new Sprite2D?[EntitySlots];
    private readonly int[] _counters = new int[EntitySlots];
    /// <summary>
    /// Every key field changes the resulting texture, so none can be dropped from the key. Entries
    /// stay for the life of the view.
    /// </summary>
    private readonly Dictionary<(int Sprite, int Variant, int Frame, int Orientation, bool Immersed, bool Ghost), Texture2D> _frames = new();
    private int _blinkPhase;

    /// <summary>The plane offsets the composed window was last built at.</summary>
    private int _shownAX = int.MinValue, _shownAY, _shownBX, _shownBY;

    /// <summary>Per-layer autoscroll: the delta added to the camera offset each frame.</summary>
    private readonly int[] _layerDelta = new int[2];
    private readonly int[] _layerOffset = new int[2];
    /// <summary>Per-layer vertical autoscroll delta and offset.</summary>
    private readonly int[] _layerDeltaY = new int[2];
    private readonly int[] _layerOffsetY = new int[2];

    /// <summary>cs_ramp_autoscroll rungs: counters per layer, stepping as they run off.</summary>
    private readonly List<SpeedRamp> _ramps = new();

    /// <summary>Entity trace, switched on by SF2_FIELD_SPRITE_TRACE.</summary>
    private readonly bool _spriteTrace = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SF2_FIELD_SPRITE_TRACE"));
    private readonly bool _cameraTrace = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SF2_FIELD_CAMERA_TRACE"));
    private long _spriteTraceFrame = -1;
    private readonly HashSet<int> _spriteTraced = new();

    /// <summary>
    /// The state must hold a field. The view is built for the map saved in that state, and the
    /// camera starts on slot 0's cell.
    /// </summary>
    public MapView(RomContent content, GameState state, Shader shader)
    {
        _content = content;
        _state = state;
        // This check comes first because every later step reads the field's layout and entities.
        _field = state.Field ?? throw new ArgumentException("the field view needs a GameState with a FieldState", nameof(state));
        _map = content.FieldMap(state.Saved.Map);
        _basePalette = _map.Palette;
        // Plane A, the front plane and the entity sprites share one material, so a palette change
        // on it reaches all three. Plane B has its own material.
        var palette = Art.PaletteTexture(_map.Palette, content.SpritePalette);
        var material = Art.Material(shader, palette, true);
        _spriteMaterial = material;
        _planeBMaterial = Art.Material(shader, palette, false);
        // This is null when the map has no tile animation. Then no cells are tracked and Tick
        // never repaints for animation.
        _animation = _map.Animation?.Start();
        // The picture must be painted before Compose reads it below.
        PaintPicture();
        _windowA = Window();
        _windowB = Window();
        _windowFront = Window();
        // Plane B sits at Z -2, plane A and the entities at 0, and the front plane at 100 over the
        // entities. Entity nodes are added after plane A, so at equal Z they draw over it.
        _planeBNode = new Sprite2D { Centered = false, ZIndex = -2, Material = _planeBMaterial };
        _planeANode = new Sprite2D { Centered = false, ZIndex = 0, Material = material };
        _planeFrontNode = new Sprite2D { Centered = false, ZIndex = 100, Material = material };
        AddToGroup("field_map");
        AddChild(_planeBNode);
        AddChild(_planeANode);
        AddChild(_planeFrontNode);
        var area = LoadedArea(content, state.Saved.Map, _field);
        // Camera positions are in sixteenths of a pixel, so a 24-pixel cell is 384 units. For
        // example, cell 10 becomes 3840, which is pixel 240 after the >> 4 in Compose.
        Camera = new FieldCamera(area, _field.Entities[0].X * 384, _field.Entities[0].Y * 384);
        for (var slot = 0; slot < EntitySlots; slot++)
            _counters[slot] = slot + 1;
        for (var slot = 0; slot < EntitySlots; slot++)
        {
            // Only slots present at load get a node. A slot that appears later has no node.
            if (!_field.Entities[slot].Present) continue;
            var node = new Sprite2D { Centered = false, Visible = false, Material = material };
            AddChild(node);
            _nodes[slot] = node;
            // Sprites 240 and above are counted here, but their node was still created above.
            if (_field.Entities[slot].Sprite >= 240)
                SpecialsSkipped++;
        }
        Compose();
        ShowEntities();
    }

    /// <summary>Count of camera follow steps taken.</summary>
    public long CameraFrame { get; private set; }

    /// <summary>The host's frame count for camera tracing: the game's own clock on both sides.</summary>
    public Func<long>? TraceFrame { get; set; }

    public FieldCamera Camera { get; private set; }

    /// <summary>A slot's presented position and facing; null: the entity's own cell position.</summary>
    public Func<int, (int X, int Y, int Facing)>? Presentation { get; set; }

    public Func<int, FieldEntity>? EntityView { get; set; }
    public Func<int, bool>? Presence { get; set; }
    public Func<int, Color>? Tint { get; set; }

    /// <summary>Raised after the camera has followed its target for this frame.</summary>
    public Action? CameraUpdated { get; set; }

    public Func<int, int>? AnimationCounter { get; set; }
    public Action<int>? SpriteDrawn { get; set; }

    /// <summary>Entities skipped at load because their sprite is a special one.</summary>
    public int SpecialsSkipped { get; private set; }

    /// <summary>The camera has stopped scrolling.</summary>
    public bool Settled => !Camera.IsScrolling;

    /// <summary>The lead slot has a visible sprite with a texture.</summary>
    public bool PlayerDrawn => _nodes.Length != 0 && _nodes[0] is { } node && node.Visible && node.Texture is not null;

    /// <summary>Sets a layer's horizontal autoscroll delta.</summary>
    public void SetLayerAutoscroll(int layer, int delta)
    {
        // Layers are numbered 1 and 2 and stored at index 0 and 1.
        if (layer is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(layer), layer, "an area has two layers, 1 and 2");
        // Unlike SetLayerAutoscrollSpeed, this leaves any ramp on the layer running.
        _layerDelta[layer - 1] = delta;
    }
    private int Speed(int layer, bool vertical) => vertical ? _layerDeltaY[layer - 1] : _layerDelta[layer - 1];
    private void SetSpeed(int layer, bool vertical, int speed)
    {
        if (layer is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(layer), layer, "an area has two layers, 1 and 2");
        if (vertical) _layerDeltaY[layer - 1] = speed; else _layerDelta[layer - 1] = speed;
    }

    // cs_set_autoscroll_layer{1,2}_{x,y}_speed.
    public void SetLayerAutoscrollSpeed(int layer, bool vertical, int speed)
    {
        SetSpeed(layer, vertical, speed);
        // A set speed cancels any ramp on the same layer and axis, so that ramp cannot add to it
        // later.
        _ramps.RemoveAll(r => r.Layer == layer && r.Vertical == vertical);
    }

    // cs_ramp_autoscroll_layer{1,2}_{x,y}_speed: add `step` now, then again every `apart` passes.
    public void RampLayerAutoscrollSpeed(int layer, bool vertical, int step, int times, int apart)
    {
        // The first step applies at once and the remaining times - 1 are queued. For example, step
        // 2, times 3, apart 4 gives +2 now, +2 four ticks later and +2 four after that. A times of
        // 1 or less applies only the immediate step.
        SetSpeed(layer, vertical, Speed(layer, vertical) + step);
        if (times > 1) _ramps.Add(new SpeedRamp(layer, vertical, step, times - 1, apart));
    }

    private void TickRamps()
    {
        // Ramps are classes, so their counters change in place during the loop. Removal waits
        // until after the loop, because changing the list inside foreach throws.
        foreach (var r in _ramps)
            if (--r.Countdown <= 0)
            {
                SetSpeed(r.Layer, r.Vertical, Speed(r.Layer, r.Vertical) + r.Step);
                r.Countdown = r.Apart;
                r.Remaining--;
            }
        _ramps.RemoveAll(r => r.Remaining <= 0);
    }

    private void ClearLayerAutoscroll()
    {
        // This drops the speeds, offsets and ramps of both layers on both axes.
        Array.Clear(_layerDelta, 0, 2);
        Array.Clear(_layerDeltaY, 0, 2);
        Array.Clear(_layerOffset, 0, 2);
        Array.Clear(_layerOffsetY, 0, 2);
        _ramps.Clear();
    }

    /// <summary>Current horizontal autoscroll offset of a layer.</summary>
    public int LayerOffset(int layer) => _layerOffset[layer - 1];

    /// <summary>
    /// Each view origin is the camera plane position plus the layer's autoscroll offset, in
    /// sixteenth-pixel units. A delta of 16 moves a layer one pixel per frame.
    /// </summary>
    private int ViewAX => Camera.PlaneAX + _layerOffset[0];
    private int ViewBX => Camera.PlaneBX + _layerOffset[1];
    private int ViewAY => Camera.PlaneAY + _layerOffsetY[0];
    private int ViewBY => Camera.PlaneBY + _layerOffsetY[1];

    /// <summary>A directional pan in flight — or null, when the view is at rest.</summary>
    public ScrollSlide? Slide { get; private set; }

    /// <summary>
    /// Begins a directional pan, advanced one step per <see cref="SlideStep"/> by the host loop
    /// (see <see cref="ScrollSlide"/>).
    /// </summary>
    public void BeginSlide(ScrollSlide slide)
    {
        ArgumentNullException.ThrowIfNull(slide);
        // While a slide is set, Tick returns at once, so tile animation, camera follow and
        // autoscroll all pause until EndSlide.
        Slide = slide;
        Compose();
        ShowEntities();
    }

    /// <summary>One display frame's worth of pan, then a repaint.</summary>
    public void SlideStep()
    {
        if (Slide is null) return;
        // The record is immutable, so `with` yields a copy one step on, which grows Covered by 8
        // pixels.
        Slide = Slide with { Step = Slide.Step + 1 };
        Compose();
        ShowEntities();
    }

    /// <summary>Ends the pan and repaints the view.</summary>
    public void EndSlide()
    {
        if (Slide is null) return;
        // Slide is cleared before Compose so that Compose goes back to the plain plane
        // composition.
        Slide = null;
        Compose();
        ShowEntities();
    }

    /// <summary>The painted picture and foreground with the current plane origins.</summary>
    public (byte[] Picture, byte[] Foreground, int PlaneAX, int PlaneAY, int PlaneBX, int PlaneBY) TakePictures()
        => (_picture, _foreground, Camera.PlaneAX, Camera.PlaneAY, Camera.PlaneBX, Camera.PlaneBY);

    /// <summary>Per-frame advance: animate the tiles, follow the camera target, step the autoscroll, then recompose if the view moved.</summary>
    public void Tick()
    {
        if (Slide is not null) return; // the pan owns the view
        var repaint = false;
        var animation = _animation;
        if (animation is not null)
        {
            // The order matters: tiles animate, the camera follows, then autoscroll moves, and the
            // repaint check below sees all three.
            animation.Tick();
            if (animation.Version != _paintedVersion)
            {
                _paintedVersion = animation.Version;
                // Only cells holding animated tiles are repainted, in place in the picture arrays.
                foreach (var cell in _animatedCells) PaintCell(cell);
                repaint = true;
            }
        }
        // With DeferFollow set the camera stays put here, but autoscroll and ramps still advance.
        if (!DeferFollow)
            FollowCamera();
        // Per-frame autoscroll speeds drive the layer offsets.
        for (var l = 0; l < 2; l++)
        {
            _layerOffset[l] += _layerDelta[l];
            _layerOffsetY[l] += _layerDeltaY[l];
        }
        TickRamps();
        // Compose records the origins it drew at, so an unchanged view skips the recompose.
        // Entities are reshown on every tick regardless.
        if (ViewAX != _shownAX || ViewAY != _shownAY || ViewBX != _shownBX || ViewBY != _shownBY)
            repaint = true;
        if (repaint) Compose();
        ShowEntities();
    }

    /// <summary>
    /// Holds the camera still: the host sets this while the view must not follow and calls
    /// FollowCamera itself at the end.
    /// </summary>
    public bool DeferFollow { get; set; }

    /// <summary>The next camera advance keeps the current plane offsets instead of updating the camera.</summary>
    public bool SkipNextFollowStep { get; set; }

    public void FollowCamera()
    {
        // The party's lead, unless the follow slot is a valid entity slot.
        var target = Camera.FollowSlot is >= 0 and < EntitySlots ? Camera.FollowSlot : 0;
        var (tx, ty, _) = Followed(target);
        // The skip is used once. The camera keeps its planes for this call, yet CameraUpdated, the
        // frame count and the trace still run.
        if (SkipNextFollowStep) SkipNextFollowStep = false;
        else Camera.Update(tx, ty);
        CameraUpdated?.Invoke();
        CameraFrame++;
        SceneTrace.Camera(TraceFrame?.Invoke() ?? CameraFrame, Camera.MapPlaneX, Camera.MapPlaneY);
        if (_cameraTrace)
            GD.Print($"FIELD CAMERA {CameraFrame}: map plane ({Camera.MapPlaneX},{Camera.MapPlaneY}) dest ({Camera.MapPlaneDestX},{Camera.MapPlaneDestY}) " +
                     $"plane A ({Camera.PlaneAX},{Camera.PlaneAY}) plane B ({Camera.PlaneBX},{Camera.PlaneBY}) speed {Camera.Speed} " +
                     $"follow {Camera.FollowSlot} at ({tx},{ty}) scrolling {(Camera.IsScrolling ? 1 : 0)} game f{TraceFrame?.Invoke() ?? CameraFrame}");
    }

    /// <summary>
    /// An absent slot has no presentation: the camera is pinned at a fixed point instead of
    /// following the slot's leftovers.
    /// </summary>
    private (int X, int Y, int Facing) Followed(int slot)
    {
        // Presence, when set, overrides the entity's own Present flag.
        if (!(Presence?.Invoke(slot) ?? _field.Entities[slot].Present))
            return (28 * 1024, 28 * 1024, 0);
        // FollowPosition comes first, then Presentation, then the entity's cell position.
        return FollowPosition?.Invoke(slot) ?? PresentationOf(slot);
    }

    /// <summary>What the camera follows and centres on: the renderer's presentation, where that exists.</summary>
    public Func<int, (int X, int Y, int Facing)>? FollowPosition { get; set; }

    public void SetMapPalette(Palette? palette)
    {
        // Palettes are compared by reference, so passing the same object again rebuilds nothing.
        // Null goes back to the map's own palette.
        if (ReferenceEquals(_paletteOverride, palette)) return;
        _paletteOverride = palette;
        var texture = Art.PaletteTexture(palette ?? _basePalette, _content.SpritePalette);
        _spriteMaterial.SetShaderParameter("palette", texture);
        _planeBMaterial.SetShaderParameter("palette", texture);
    }

    private static MapAreaDefinition LoadedArea(RomContent content, int map, FieldState field)
    {
        var areas = content.FieldSections(map).Areas;
        // The area the field recorded wins. Failing a match, the area holding the lead entity's
        // cell is used.
        if (field.Area is { } area)
        {
            foreach (var candidate in areas)
                if (FieldArea.From(candidate) == area) return candidate;
        }
        return MapLayoutRules.AreaAt(areas, field.Entities[0].X, field.Entities[0].Y);
    }

    /// <summary>Re-sites the view after the core reloads the map at a new position.</summary>
    public void ReloadView(int cameraX, int cameraY, bool leaveTarget = false)
        => SetViewAtCameraCell(_state.Saved.Map, cameraX, cameraY, null, leaveTarget);

    /// <summary>A script rewrote a map pointer and picked its inner cell directly.</summary>
    public void LoadScriptMapView(int map, int cameraX, int cameraY, FieldArea loaded)
        => SetViewAtCameraCell(map, cameraX, cameraY, loaded, false);

    private void SetViewAtCameraCell(int map, int cameraX, int cameraY, FieldArea? loaded, bool leaveTarget)
    {
        var sections = _content.FieldSections(map).Areas;
        var area = MapLayoutRules.AreaAt(sections, cameraX, cameraY);
        // An explicit area replaces the one found at the camera cell only when it matches one of
        // the map's areas.
        if (loaded is not null)
        {
            foreach (var candidate in sections)
                if (FieldArea.From(candidate) == loaded) { area = candidate; break; }
        }
        // The follow slot is read before the camera is replaced. Without leaveTarget it becomes
        // -1, which FollowCamera treats as slot 0.
        var target = Camera.FollowSlot;
        Camera = FieldCamera.AtView(area, cameraX * 384, cameraY * 384);
        Camera.Follow(leaveTarget ? target : -1);
        // Of the view reloads, only this path clears autoscroll.
        ClearLayerAutoscroll();
        Repaint();
    }

    /// <summary>Re-sites the camera after a warp: the area holding the cell, with the camera placed on it.</summary>
    public void LoadViewAt(int cellX, int cellY)
    {
        var area = MapLayoutRules.AreaAt(_content.FieldSections(_state.Saved.Map).Areas, cellX, cellY);
        Camera = new FieldCamera(area, cellX * 384, cellY * 384);
        Repaint();
    }

    /// <summary>Reloads the current area's view at a position, follows the target and resumes a saved scroll.</summary>
    public void PlaceView(int x, int y, int target = 0, (int MapX, int MapY, int Dest, int Speed)? scroll = null)
    {
        var area = LoadedArea(_content, _state.Saved.Map, _field);
        // Here x and y are already in camera units, unlike the cell arguments of ReloadView and
        // LoadViewAt.
        Camera = FieldCamera.AtView(area, x, y);
        Camera.Follow(target);
        if (scroll is { } resume) Camera.ResumeScroll(resume.MapX, resume.MapY, resume.Dest, resume.Speed);
        Repaint();
    }

    public void Repaint()
    {
        // The picture is repainted before compose so the windows show the new area.
        PaintPicture();
        Compose();
        ShowEntities();
    }

    private sealed class SpeedRamp
    {
        public int Layer;
        public int Step;
        public int Remaining;
        public int Apart;
        public int Countdown;
        public bool Vertical;

        public SpeedRamp(int layer, bool vertical, int step, int remaining, int apart)
        {
            Layer = layer;
            Step = step;
            Remaining = remaining;
            Apart = apart;
            // The first repeat comes a full `apart` ticks after the immediate step.
            Countdown = apart;
            Vertical = vertical;
        }
    }

    /// <summary>
    /// A directional pan from the resident picture onto a new one: the new picture uncovers
    /// <see cref="Covered"/> pixels of the view, the resident one moves back by <see cref="OldShift"/>.
    /// </summary>
    public sealed record ScrollSlide(
        FieldDirection Direction,
        byte[] Picture,
        byte[] Foreground,
        int OldPlaneAX,
        int OldPlaneAY,
        int OldPlaneBX,
        int OldPlaneBY,
        Func<int, (int X, int Y, int Facing)> Sprites,
        int Step = 0)
    {
        /// <summary>
        /// This is the view distance uncovered so far, 8 pixels per step, and a rightward slide
        /// starts 16 pixels ahead. At step 3 that is 40 pixels rightward and 24 for the other
        /// directions. It is unbounded here, and ComposeSlide clamps it to the view.
        /// </summary>
        public int Covered => Direction == FieldDirection.Right ? 8 * Step + 16 : 8 * Step;

        /// <summary>
        /// The resident picture trails the uncovered edge by 16 pixels across or 8 down, and never
        /// moves the other way. At step 3 a left slide gives Covered 24 and OldShift 8, while a
        /// right slide gives 40 and 24.
        /// </summary>
        public int OldShift => Math.Max(0, Covered - (Vertical ? 8 : 16));

        public bool Vertical => Direction is FieldDirection.Up or FieldDirection.Down;
    }
}
