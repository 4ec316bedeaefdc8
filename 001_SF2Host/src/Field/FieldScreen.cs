/*
 * Hosts the field as a Godot node: Setup builds a MapView over a GameState and a black strip on
 * its own canvas layer. GameFrame is the per-frame entry: it counts the frame, turns the pad into
 * commands, ticks the field (twice on a sprint frame) and shakes the view while no script runs.
 * TickField rebuilds the view when the state's map moved away from the shown one, runs walking and
 * arrival, then either steps a scroll slide or ticks the map. Commands go to the script first,
 * then the menu, then the field; under a game, steps and buttons go out through the GameStep and
 * GamePress callbacks instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Field;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Host.Battle;
using SF2.Host.Audio;
namespace SF2.Host.Field;
/// <summary>Free field movement and overlays for the running game.</summary>
public partial class FieldScreen : Node2D, IGameFrameTick
{
    private const int ViewHeight = 224;
    /// <summary>
    /// Row and actor slot 0 is the player everywhere in this class.
    /// </summary>
    public const int PlayerSlot = 0;
    /// <summary>
    /// -1 until Setup; compared with the state's map each tick.
    /// </summary>
    private int _shownMap = -1;
    private RomContent _content = null!;
    private GameState _state = null!;
    private MapView _map = null!;
    private Shader _shader = null!;
    public bool SprintEnabled { get; set; } = true;
    public GameState State => _state;
    public bool Quitting { get; set; }

    /// <summary>Builds the map view over the given state.</summary>
    public void Setup(RomContent content, GameState state, Shader shader)
    {
        _content = content;
        _state = state;
        _shader = shader;
        _map = new MapView(content, state, shader) { TraceFrame = () => Frame };
        _shownMap = state.Saved.Map;
        AddChild(_map);
        _quakeAmplitude = 0;
        // Covers the left 8 pixels over the full view height and ignores the mouse.
        CanvasLayer border = new CanvasLayer { Layer = 11 };
        border.AddChild(new ColorRect { Color = Colors.Black, Size = new Vector2(8f, ViewHeight), MouseFilter = Control.MouseFilterEnum.Ignore });
        AddChild(border);
    }

    /// <summary>
    /// Settled needs no slide, a settled map and a settled walk; no walk counts as settled.
    /// </summary>
    public bool Settled { get => _map.Slide is null && _map.Settled && WalkSettled(); }
    public bool PlayerDrawn { get => _state.Field is { } @field && @field.Entities[PlayerSlot].Present && _map.PlayerDrawn; }
    public bool Busy { get => WalkBusy(); }
    public bool InputReady { get => _map.Slide is null && WalkInputReady(); }
    /// <summary>Frames ticked since the scene was set up.</summary>
    public long Frame { get; private set; }
    public string DebugInput => $"slide {_map.Slide is not null}, atRest {WalkInputReady()}, playerDrawn {PlayerDrawn}, settled {Settled}";
    /// <summary>
    /// Order matters: the pad is read before the field ticks, so a press acts on this frame's tick.
    /// </summary>
    public void GameFrame()
    {
        Frame++;
        PollPad();
        TickField();
        // A sprint frame runs the whole field tick a second time.
        if (SprintFrame())
        {
            TickField();
        }
        // The shake is skipped while a script runs.
        if (!ScriptRunning)
        {
            TickQuake();
            if (SceneTrace.On && _quakeAmplitude != 0)
            {
                SceneTrace.Quake(Frame, _quakeAmplitude);
            }
        }
    }

    private void TickField()
    {
        // The state can change map through a warp or a script; the view is rebuilt before anything
        // draws.
        if (_state.Field is not null && _state.Saved.Map != _shownMap)
        {
            RebuildMap();
        }
        OnFrame();
        ArrivalFrame();
        // Quitting stops after walking and arrival, so neither the slide nor the map ticks.
        if (Quitting)
        {
            return;
        }
        if (_map.Slide is not null)
        {
            TickSlide();
        }
        else
        {
            _map.Tick();
        }
    }

    /// <summary>Replaces the map view once the state's map has changed.</summary>
    private void RebuildMap()
    {
        // The old view is freed and the running script is moved to the new one.
        RemoveChild(_map);
        _map.QueueFree();
        _map = new MapView(_content, _state, _shader) { TraceFrame = () => Frame };
        _shownMap = _state.Saved.Map;
        AddChild(_map);
        _script?.RebindMap(_map);
        GD.Print($"FIELD VIEW: the script loaded map {_shownMap}, the map is painted again");
    }

    /// <summary>Field buttons: a running script first, then the menu, then the field itself.</summary>
    public void Press(Command command)
    {
        if (ScriptPress(command))
        {
            return;
        }
        if (MenuPress(command))
        {
            return;
        }
        OnButton(command);
    }

    /// <summary>The held d-pad starts at most one step request per frame.</summary>
    private void OnFrame()
    {
        // Under a game, an open menu or script marks the walk as stood; the first free frame after
        // that starts a fresh walk.
        if (_game is not null)
        {
            if (MenuOpen || ScriptRunning)
            {
                _walkStood = true;
                return;
            }
            if (_walkStood)
            {
                _walkStood = false;
                _walk = null;
            }
            TickWalk();

            PadDirections pad = PadInput.Directions;
            // A step is requested only when the player is at rest, the game allows walking, no
            // slide runs and the pad gives a direction.
            if (_walk is { PlayerAtRest: true } && (GameWalkable?.Invoke() ?? false) && _map.Slide is null
                && DirectionOf(pad) is { } gameDirection)
            {
                GameStep?.Invoke(gameDirection);
            }
            return;
        }
        if (MenuOpen || ScriptRunning)
        {
            _walkStood = true;
            return;
        }
        if (_walkStood)
        {
            _walkStood = false;
            // Without a game the step is applied here directly.
            _walk = null; // a new hold begins a new walk
        }
        TickWalk();
        PadDirections directions = PadInput.Directions;
        if (_walk is { PlayerAtRest: true } && DirectionOf(directions) is { } direction)
        {
            OnStep(direction);
        }
    }

    private void PollPad()
    {
        // Another screen reading the pad takes every press for this frame.
        if (GameOtherReader?.Invoke() == true)
        {
            return; // another screen owns these buttons
        }
        bool gameWalkable = _game is not null && (GameWalkable?.Invoke() ?? false);
        // FieldPadRoute decides from the pad and the current modes which command, if any, this
        // frame sends.
        if (FieldPadRoute.Press(PadInput.Current, ScriptRunning, MenuOpen, gameWalkable) is { } press)
        {
            Press(press);
        }
    }

    /// <summary>Returns true while another screen reads the pad's buttons.</summary>
    public Func<bool>? GameOtherReader { get; set; }

    private void OnButton(Command command)
    {
        if (_game is not null)
        {
            // Under a game, buttons are dropped while a slide runs.
            if (_map.Slide is not null)
            {
                return;
            }
            GamePress?.Invoke(command);
            return;
        }
        // Without a game, Confirm and Cancel interact, Info opens the menu, and other commands do
        // nothing.
        switch (command)
        {
            case Command.Confirm:
            case Command.Cancel:
                OnInteract();
                break;
            case Command.Info:
                OnMenu();
                break;
        }
    }

    private bool WalkSettled() => _walk?.Settled ?? true;

    /// <summary>
    /// With no walk the field accepts input.
    /// </summary>
    private bool WalkInputReady() => _walk?.PlayerAtRest ?? true;

    /// <summary>Holds, then steps the scroll between two maps; at its end the walk takes the sprites back.</summary>
    private void TickSlide()
    {
        MapView.ScrollSlide? slide = _map.Slide;
        if (slide is null)
        {
            return;
        }
        // A vertical slide has 27 steps and a horizontal one 30; the hold runs first, then one
        // step per tick, with a screenshot on each.
        int steps = slide.Vertical ? 27 : 30;
        if (_scrollHold > 0)
        {
            _scrollHold--;
            SaveScrollFrame();
            return;
        }
        if (slide.Step < steps)
        {
            _map.SlideStep();
            SaveScrollFrame();
            return;
        }
        // At the end the walk takes back the view's sprites and adopts the rows of the arriving
        // map.
        _map.EndSlide();
        Walk walk = EnsureWalk();
        _map.Presentation = walk.PresentationDelegate;
        walk.Adopt();
        SaveScrollFrame();
        GD.Print($"FIELD GAME scroll end: map {_gameMap} at ({_state.Field!.Entities[PlayerSlot].X},{_state.Field.Entities[PlayerSlot].Y})");
    }

    private bool WalkBusy() => false;

    private void OnStep(FieldDirection direction) => _walk?.Step(direction);

    private void OnMenu() => OpenMenu();

    public string Report()
    {
        FieldState field = _state.Field!;
        // The area is looked up at the player's cell; plane values divided by 16 are shown as
        // pixels.
        MapAreaDefinition area = MapLayoutRules.AreaAt(_content.FieldSections(_state.Saved.Map).Areas,
            field.Entities[PlayerSlot].X, field.Entities[PlayerSlot].Y);
        List<string> lines = new()
        {
            $"map {_state.Saved.Map}: layer type {area.LayerType} (map on plane {(area.LayerType == 0 ? "B" : "A")}), area x {area.MainLayerStartX * 384}-{area.MainLayerEndX * 384} "
                + $"y {area.MainLayerStartY * 384}-{area.MainLayerEndY * 384}, parallax {area.MainLayerParallaxX}/{area.SecondLayerParallaxX}, "
                + $"layer2 start {area.SecondLayerForegroundStartX},{area.SecondLayerForegroundStartY} background start {area.SecondLayerBackgroundStartX},{area.SecondLayerBackgroundStartY} (blocks; the ROM keeps them times 3)",
            $"  plane A ({_map.Camera.PlaneAX},{_map.Camera.PlaneAY}) units = ({_map.Camera.PlaneAX / 16},{_map.Camera.PlaneAY / 16}) px",
            $"  plane B ({_map.Camera.PlaneBX},{_map.Camera.PlaneBY}) units = ({_map.Camera.PlaneBX / 16},{_map.Camera.PlaneBY / 16}) px",
        };
        lines.AddRange(_map.EntityLines());
        lines.Add($"  {field.Entities.Count(e => e.Present)} entities present, {_map.SpecialsSkipped} special sprites not drawn");
        return string.Join('\n', lines);
    }
}
