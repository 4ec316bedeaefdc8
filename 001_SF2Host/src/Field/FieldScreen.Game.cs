/*
 * Connects the field view to a running GameSession. SetupGame hosts the field over a cloned copy
 * of the session's state, and Adopt later copies the session's state into that copy, then chooses
 * to rebuild the view, slide between two maps, repaint, or let the walk take the new entity rows.
 * A script that loads maps can defer a map in _deferredMap: with Hold set it is the scene's
 * working map, which RunMachine swaps in around each script step and the PresentMap calls edit,
 * until ApplyDeferredMap makes it the shown one. The _previous fields keep the rows, roles, starts
 * and entry from before the latest adoption, and each new script player is given them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Battle.Loop;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Field;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Host.Battle;
using SF2.Host.Audio;
namespace SF2.Host.Field;

/// <summary>The field under a running game.</summary>
public partial class FieldScreen
{
    /// <summary>
    /// Null when the field runs without a game; OnFrame, OnButton and CommitMenu each take a
    /// different path when it is set.
    /// </summary>
    private GameSession? _game;

    /// <summary>The game session this field serves, when a game runs.</summary>
    public GameSession? Game => _game;

    /// <summary>
    /// Read by ScrollDirectionOf to work out the cell the last step reached; null means no step, so
    /// no scroll.
    /// </summary>
    public FieldDirection? StepDirection { get; set; }
    /// <summary>
    /// Under a game, buttons the field does not handle itself go here, and are dropped while a
    /// slide runs.
    /// </summary>
    public Action<Command>? GamePress { get; set; }
    /// <summary>
    /// Gates both the per-frame step request and the sprint's second tick.
    /// </summary>
    public Func<bool>? GameWalkable { get; set; }
    /// <summary>
    /// Called with the pad's direction once the player stands at rest and GameWalkable agrees.
    /// </summary>
    public Action<FieldDirection>? GameStep { get; set; }

    /// <summary>Hosts this field over a copy of the game session's state.</summary>
    public void SetupGame(RomContent content, GameSession session, Shader shader)
    {
        // The field works on a clone, so its _state and session.State are separate objects from
        // here on; Adopt copies values across afterwards.
        Setup(content, GameStateCopy.Clone(session.State), shader);
        _game = session;
        // The _game fields record what the view currently shows, so Adopt can tell a new map, a
        // new layout or a scroll step from a plain update.
        _gameMap = session.State.Saved.Map;
        _gameLayout = session.State.Field!.Layout;
        _gameLayoutStamp = LayoutStampOf(session.State.Field!);
        _gameCell = (session.State.Field!.Entities[PlayerSlot].X, session.State.Field!.Entities[PlayerSlot].Y);
        // Baseline rows and roles for the first script started before any Adopt.
        _previousEntities = session.State.Field!.Entities.ToArray();
        _previousRoles = EntityRoles.Copy(session.State.Field.Roles);
    }

    /// <summary>
    /// Takes the session's state into the field: a changed map rebuilds the view or scrolls to it, a changed layout
    /// repaints, and the walk adopts the entity rows.
    /// </summary>
    public void Adopt(GameState from, bool mapEntered = false, bool keepMap = false,
        MapEntitiesDeclared? entry = null, bool scene = false, bool holdMap = false)
    {
        // A null argument throws; a state without a field returns before anything is changed.
        ArgumentNullException.ThrowIfNull(from);
        FieldState? source = from.Field;
        if (source is null)
        {
            return;
        }
        int sceneMap = from.Saved.Map;
        // Recorded before Saved is replaced, so the next script knows the map the field was on.
        _previousMap = _state.Saved.Map;
        // && binds tighter than ||, so this holds when holdMap is asked without an entry, or
        // whenever a held deferred map already exists, whatever the arguments.
        bool hold = holdMap && entry is null || _deferredMap is { Hold: true };
        // Holding implies keeping the map: the layout is not copied now and a SceneMap is deferred
        // below.
        keepMap |= hold;
        int oldMap = _state.Saved.Map;
        FieldState field = _state.Field!;
        (int oldCellX, int oldCellY) = _gameCell;
        // Declared starts are gathered only when the field is still on the scene's map; otherwise
        // scripts get null.
        _previousStarts = _state.Field is not null && _state.Saved.Map == sceneMap
            ? _content.FieldDeclaredStarts(_state, ScriptEntry.MapLoad) : null;
        // When holding, a clone is taken so that writing the old map number back below changes
        // only the field's record.
        _state.Saved = hold ? BattleStateCopy.Clone(from.Saved) : from.Saved;
        if (hold)
        {
            _state.Saved.Map = oldMap;
        }
        _state.PlayerType = from.PlayerType;
        _state.EgressMap = from.EgressMap;
        _state.Raft = from.Raft;
        _state.MessageSpeed = from.MessageSpeed;
        _state.NoBattleMessages = from.NoBattleMessages;
        _state.SuspendedBattleSeconds = from.SuspendedBattleSeconds;
        _state.SpecialBattleRecord = from.SpecialBattleRecord;
        _state.MithrilOrders = from.MithrilOrders;
        _state.StepCounter = from.StepCounter;
        // The rows before this adoption become the baseline for the next script; SeedFromEntry may
        // replace them with the entry's table.
        _previousEntities = field.Entities.ToArray();
        _previousRoles = EntityRoles.Copy(field.Roles);
        _previousEntry = null;
        if (entry is not null)
        {
            SeedFromEntry(entry, from);
            EnterOrKeepVisit(entry);
        }
        // Any adoption without keepMap clears an earlier deferred map. With keepMap the scene's
        // map, a copy of its layout and the source array itself are kept for ApplyDeferredMap.
        _deferredMap = keepMap ? new SceneMap(sceneMap, source.Layout.ToArray(), source.Roof, source.Area, source.Layout, hold) : null;
        if (!keepMap)
        {
            // Copied with ToArray so later edits to the field's layout do not write into the
            // session's array.
            field.Layout = source.Layout.ToArray();
            field.Roof = source.Roof;
            field.Area = source.Area;
        }
        // Entity rows and dialogue state are taken even when the map is kept.
        field.Entities = source.Entities.ToArray();
        field.Roles = source.Roles;
        field.PendingEvent = source.PendingEvent;
        field.TextCursor = source.TextCursor;
        field.DialogueNames = source.DialogueNames;
        field.DialogueNumber = source.DialogueNumber;
        field.EventRelativePosition = source.EventRelativePosition;
        // Arrays compare by reference, so a map entry rebuilds when the session brings a different
        // layout array even on the same map number; a changed map number alone also rebuilds.
        bool rebuilt = !hold && (sceneMap != _gameMap || mapEntered && source.Layout != _gameLayout);
        // The old cell was read earlier, so ScrollDirectionOf measures the step from the departure
        // cell rather than the arrival.
        _gameCell = (field.Entities[PlayerSlot].X, field.Entities[PlayerSlot].Y);
        // _gameMap still names the departure map here, so the triggers searched are the ones the
        // player left; BeginScroll replaces the view itself and returns.
        if (rebuilt && ScrollDirectionOf(oldCellX, oldCellY) is { } scroll)
        {
            BeginScroll(scroll, source);
            return;
        }
        if (rebuilt)
        {
            _gameLayout = source.Layout;
            _gameMap = sceneMap;
            _shownMap = sceneMap;
            _map.Presentation = null; // the new view paints its own people; the walk rebinds when the field next steps
            _map.Tint = null;
            // The old view is freed and a new MapView is built over the same _state for the new
            // map.
            RemoveChild(_map);
            _map.QueueFree();
            _map = new MapView(_content, _state, _shader) { TraceFrame = () => Frame };
            AddChild(_map);
            // The running script is pointed at the new view so it stops drawing on the freed one.
            _script?.RebindMap(_map);
            _walk = null;
            // Without an entry the old visit no longer fits the map and is dropped; with one,
            // EnterOrKeepVisit has already set it.
            if (entry is null)
            {
                LeaveVisit();
            }
            _gameLayoutStamp = LayoutStampOf(field);
            // Without an entry the baseline becomes the new map's rows instead of the departure
            // map's, and starts from the old map are dropped.
            if (entry is null)
            {
                _previousEntities = source.Entities.ToArray();
                _previousRoles = EntityRoles.Copy(source.Roles);
                _previousStarts = null;
            }
            GD.Print($"FIELD GAME map load: map {sceneMap} at ({field.Entities[PlayerSlot].X},{field.Entities[PlayerSlot].Y}) "
                + $"facing {field.Entities[PlayerSlot].Facing}, {field.Entities.Count(e => e.Present)} entities (frame {Frame})");
            return;
        }
        // A kept map is neither repainted nor rebuilt; only the walk takes the rows, and not
        // during a scene.
        if (keepMap)
        {
            if (!scene)
            {
                EnsureWalk().Adopt();
            }
            return;
        }
        // The stamp changes only when a cell's block, passage or trigger changes, so unrelated
        // updates skip the repaint.
        int stamp = LayoutStampOf(field);
        if (stamp != _gameLayoutStamp)
        {
            _gameLayoutStamp = stamp;
            _map.Repaint();
        }
        // During a scene the walk is left alone.
        if (!scene)
        {
            EnsureWalk().Adopt();
        }
    }

    /// <summary>The scene starts from the entry's declared table and point.</summary>
    private void SeedFromEntry(MapEntitiesDeclared entry, GameState end)
    {
        // The entry's rows are taken in declared order, so index 0 of the entry is read as the
        // player.
        _previousEntities = entry.Rows.Select(r => r.Row).ToArray();
        _previousRoles = EntityRoles.Copy(entry.Roles);
        _previousEntry = entry;
        FieldEntity player = _previousEntities[PlayerSlot];
        GD.Print($"FIELD GAME map entry: map {end.Saved.Map}, the scene starts from the entry's declared table: "
            + $"player ({player.X},{player.Y}) facing {player.Facing}, {_previousEntities.Count(e => e.Present)} entities, "
            + $"{entry.Rows.Count(r => r.RunsInit)} on a pending eas_Init (frame {Frame})");
    }

    /// <summary>
    /// An entry that declares no starts keeps the current visit's table, adopting the player and the slots it lacks;
    /// any other entry loads a new visit.
    /// </summary>
    private void EnterOrKeepVisit(MapEntitiesDeclared entry)
    {
        // The current visit is kept only when no row declares a start and a visit for this map is
        // loaded; otherwise a new visit is entered.
        if (entry.Rows.All(r => r.Start is null) && Visit is { } current)
        {
            foreach (DeclaredEntity row in entry.Rows)
            {
                // The player's row is always taken; another slot is taken only when the visit
                // lacks it and the entry has it, so actors already present keep their own state.
                if (row.Slot == PlayerSlot || !current[row.Slot].Present && row.Row.Present)
                {
                    current.Adopt(row.Slot, row.Row);
                }
            }
            // The walk is dropped so the next EnsureWalk rebuilds over the updated table.
            _walk = null;
            GD.Print($"FIELD ACTORS same-map entry: map {_state.Saved.Map}, the visit's table goes on; "
                + $"the player is placed on ({entry.Rows[0].Row.X},{entry.Rows[0].Row.Y})");
            return;
        }
        EnterVisit(entry);
    }

    /// <summary>
    /// -1 until a game map has been adopted.
    /// </summary>
    private int _gameMap = -1;
    /// <summary>
    /// Compared by reference in Adopt to notice a new layout.
    /// </summary>
    private MapCellInfo[] _gameLayout = Array.Empty<MapCellInfo>();
    /// <summary>
    /// LayoutStampOf of the layout last painted for the game; a different stamp triggers a repaint.
    /// </summary>
    private int _gameLayoutStamp;
    /// <summary>
    /// The player's cell at the last adoption, the departure cell for scroll detection.
    /// </summary>
    private (int X, int Y) _gameCell;
    private FieldEntity[] _previousEntities = Array.Empty<FieldEntity>();
    private EntityRoles _previousRoles = new();
    private int _previousMap = -1;
    /// <summary>
    /// Null when the scene's map differs from the field's, or after a map rebuild without an entry.
    /// </summary>
    private IReadOnlyDictionary<int, ActorStart>? _previousStarts;
    private MapEntitiesDeclared? _previousEntry;
    /// <summary>
    /// Frames left before the slide starts stepping; TickSlide counts it down.
    /// </summary>
    private int _scrollHold;
    /// <summary>
    /// Numbers the saved scroll screenshots and restarts at zero on each scroll.
    /// </summary>
    private int _scrollFrame;
    /// <summary>
    /// With Hold false it is the scene's map to show once the script ends; with Hold true it is the
    /// scene's working map while the field shows another.
    /// </summary>
    private SceneMap? _deferredMap;
    /// <summary>
    /// Empty turns screenshot saving off; otherwise a directory to write frames into.
    /// </summary>
    public string ScrollShots { get; set; } = "";

    private void LoadWarp(MapEvent warp)
    {
        FieldEntity player = _state.Field!.Entities[PlayerSlot];
        // A negative warp field keeps the current value: for example Map -1 with X 7 stays on this
        // map and moves the player to column 7 with the same row and facing.
        int map = warp.Map < 0 ? _state.Saved.Map : warp.Map;
        int x = warp.X < 0 ? player.X : warp.X;
        int y = warp.Y < 0 ? player.Y : warp.Y;
        int facing = warp.Facing < 0 ? player.Facing : warp.Facing;
        // The pending warp is cleared before the map is loaded.
        _state.Field.PendingEvent = null;
        DebugField.Load(_state, _content, map, x, y, facing);
        // The old view is freed and a new one is built over the loaded map; the visit is left
        // because its actors belong to the old map.
        RemoveChild(_map);
        _map.QueueFree();
        _map = new MapView(_content, _state, _shader) { TraceFrame = () => Frame };
        AddChild(_map);
        LeaveVisit();
        GD.Print($"FIELD WALK map load: map {_state.Saved.Map} at ({x},{y}) facing {facing}, {_state.Field.Entities.Count(e => e.Present)} entities "
            + $"(the warp asked for map {warp.Map}, ({warp.X},{warp.Y}), facing {warp.Facing})");
    }

    /// <summary>
    /// The step's direction as a scroll, when a scroll trigger of the departure map matches the cell the step reached;
    /// diagonal steps never scroll.
    /// </summary>
    private FieldDirection? ScrollDirectionOf(int fromX, int fromY)
    {
        // No step or a diagonal step never scrolls.
        if (StepDirection is not { } direction
            || direction is FieldDirection.UpRight or FieldDirection.UpLeft or FieldDirection.DownLeft or FieldDirection.DownRight)
        {
            return null;
        }
        (int x, int y) = direction switch
        {
            FieldDirection.Right => (fromX + 1, fromY),
            FieldDirection.Left => (fromX - 1, fromY),
            FieldDirection.Up => (fromX, fromY - 1),
            _ => (fromX, fromY + 1),
        };
        // Example: a step Right from (10,5) reaches (11,5); a trigger with Scroll set, TriggerX 11
        // and no TriggerY matches, because a null coordinate matches any value.
        foreach (MapWarpEvent trigger in _content.FieldSections(_gameMap).Warps)
        {
            if (trigger.Scroll && (trigger.TriggerX is not { } tx || tx == x)
                && (trigger.TriggerY is not { } ty || ty == y))
            {
                return direction;
            }
        }
        return null;
    }

    /// <summary>Swaps the departure map's view for the arriving one and starts the slide between their pictures.</summary>
    private void BeginScroll(FieldDirection direction, FieldState source)
    {
        (byte[] plane1, byte[] plane2, int target1, int target2, int dx, int dy) = _map.TakePictures();
        (int X, int Y, int Facing)[] sprites = new (int X, int Y, int Facing)[49];
        // The old view's sprite positions are captured per slot before it is freed, so the slide
        // keeps drawing the departing sprites where they stood.
        for (int i = 0; i < sprites.Length; i++)
        {
            sprites[i] = _map.PresentationOf(i);
        }
        _gameLayout = source.Layout;
        // Adopt has already set Saved.Map to the arriving map, so the new view is built for it.
        _gameMap = _state.Saved.Map;
        _shownMap = _state.Saved.Map;
        RemoveChild(_map);
        _map.QueueFree();
        _map = new MapView(_content, _state, _shader) { TraceFrame = () => Frame };
        AddChild(_map);
        LeaveVisit();
        _gameLayoutStamp = LayoutStampOf(source);
        // The slide holds for ScrollHoldFrames frames before its first step.
        _scrollHold = ScrollHoldFrames;
        _scrollFrame = 0;
        // The pictures taken from the old view feed the slide; its last argument starts it at step
        // zero.
        _map.BeginSlide(new MapView.ScrollSlide(direction, plane1, plane2, target1, target2, dx, dy,
            slot => sprites[slot], 0));
        FieldEntity end = source.Entities[PlayerSlot];
        GD.Print($"FIELD GAME scroll: map {_gameMap} from the {direction} edge, the field is on ({end.X},{end.Y}) facing {end.Facing}, " +
            $"the transition slides {(_map.Slide!.Vertical ? 27 : 30)} steps");
    }

    private const int ScrollHoldFrames = 44;
    private void SaveScrollFrame()
    {
        // An empty ScrollShots makes this a no-op, and the frame counter does not advance.
        if (ScrollShots.Length == 0)
        {
            return;
        }
        System.IO.Directory.CreateDirectory(ScrollShots);
        // Forces a draw so the saved image holds the current frame; for example map 12, frame 7
        // writes m12-f007.png.
        RenderingServer.ForceDraw();
        GetViewport().GetTexture().GetImage()
            .SavePng(System.IO.Path.Combine(ScrollShots, $"m{_gameMap}-f{_scrollFrame:D3}.png"));
        GD.Print($"FIELD GAME scroll frame {_scrollFrame} step {_map.Slide?.Step ?? -1}");
        _scrollFrame++;
    }

    /// <summary>Where the player stands — map, place, facing.</summary>
    public string GameCell()
    {
        // Returns "no field" rather than throwing when the state has no field.
        FieldState? current = _state.Field;
        if (current is null)
        {
            return "no field";
        }
        FieldEntity player = current.Entities[PlayerSlot];
        return $"map {_state.Saved.Map} at ({player.X},{player.Y}) facing {player.Facing}";
    }

    /// <summary>Scripted dialogue on the field view; the latched fade carries over from the previous script.</summary>
    public FieldScriptPlayer StartGameScript(bool autoText, string shots = "",
        (int X, int Y, int Facing)?[]? drawn = null, ActscriptLibrary? library = null,
        Func<IReadOnlyList<byte>, ActPointer?>? inline = null)
    {
        (int level, bool held) = _script?.LatchedFade ?? LatchedPicture;
        // The latched fade comes from the running script, else from LatchedPicture, which is then
        // cleared so it carries over once.
        LatchedPicture = (0, false);
        // The previous script node is removed before its replacement is added.
        RemoveGameScript();
        _script = new FieldScriptPlayer
        {
            ZIndex = 1000,
            Sound = PlaySound,
            MusicWaiting = () => MusicWaiting,
            FieldNode = this,
            LatchedFade = (level, held),
        };
        AddChild(_script);
        _script.FrameOrigin = Frame;
        // The new player gets the baseline rows, roles, starts, map and entry that the latest
        // Adopt recorded, plus the slots' current walk destinations.
        _script.SetupSession(_content, _state, _map, autoText, shots, drawn, MovingAll(), _previousEntities, _previousRoles,
            library, inline, _previousStarts, _previousMap, Visit, _previousEntry);
        return _script;
    }

    /// <summary>Where each present slot is drawn: the walk's position, or the row's cell.</summary>
    public (int X, int Y, int Facing)?[]? DrawnAll()
    {
        (int X, int Y, int Facing)?[] result = new (int X, int Y, int Facing)?[49];
        FieldState? field = _state.Field;
        if (field is null)
        {
            return result;
        }
        // Absent rows stay null. With a walk each slot is drawn at its walk position; without one
        // it is cell times 384, so (2,3) becomes (768,1152).
        for (int slot = 0; slot < result.Length; slot++)
        {
            FieldEntity row = field.Entities[slot];
            if (row.Present)
            {
                result[slot] = _walk is not null && slot < 49
                    ? _walk.Presentation(slot)
                    : (row.X * 384, row.Y * 384, row.Facing);
            }
        }
        return result;
    }

    /// <summary>Slots mid-walk report the destination they are travelling to.</summary>
    public (int X, int Y, int Facing)?[]? MovingAll()
    {
        // Without a walk every entry is null; with one, DestinationOf gives the player's held step
        // cell, a queued follower move, or a moving actor's destination.
        var result = new (int X, int Y, int Facing)?[49];
        if (_walk is not null)
        {
            for (int slot = 0; slot < result.Length && slot < 49; slot++)
            {
                result[slot] = _walk.DestinationOf(slot);
            }
        }
        return result;
    }

    public FieldScriptPlayer? Script => _script;
    public bool PromptReady => _script?.PromptReady ?? false;

    /// <summary>Frees the scripted dialogue and applies the map the script left deferred.</summary>
    public void ClearGameScript()
    {
        // The script is freed first, then any map it left deferred is applied.
        RemoveGameScript();
        ApplyDeferredMap();
    }

    private void RemoveGameScript()
    {
        if (_script is null)
        {
            return;
        }
        RemoveChild(_script);
        _script.QueueFree();
        _script = null;
    }

    /// <summary>The latched picture between scripts: fade level and whether it is held.</summary>
    public (int Level, bool Held) LatchedPicture { get; set; }

    public void PresentMapReset()
    {
        // With a deferred map, the field's layout becomes a default-filled array of the same
        // length before the view reloads at (0,0).
        if (_deferredMap is not null)
        {
            _state.Field!.Layout = new MapCellInfo[_state.Field.Layout.Length];
        }
        _map.ReloadView(0, 0, true);
    }

    public void PresentMapReload(int cameraX, int cameraY) => _map.ReloadView(cameraX, cameraY, false);

    public void PresentMapLoad(int map, int cameraX, int cameraY, FieldArea area)
    {
        // Only a held scene switches the field's own map; otherwise just the view shows the
        // script's map.
        if (_deferredMap is { Hold: true })
        {
            SwitchSceneMap(map, area);
        }
        _map.LoadScriptMapView(map, cameraX, cameraY, area);
    }

    private void SwitchSceneMap(int map, FieldArea area)
    {
        FieldState field = _state.Field!;
        _state.Saved.Map = map;
        // The layout is built for the map against the saved flags; the roof is reset and the walk
        // dropped before the view is rebuilt.
        field.Layout = _content.FieldLayout(map, flag => _state.Saved.SetFlags.Contains(flag));
        field.Roof = RoofState.None;
        field.Area = area;
        _walk = null;
        RebuildMap();
    }

    public void PresentBlocksCopied(int sourceX, int sourceY, int width, int height,
        int destinationX, int destinationY)
    {
        // Block copies apply to the field only while a scene map is held; otherwise they are
        // ignored here.
        if (_deferredMap is { Hold: true })
        {
            MapLayoutRules.CopyMapBlocks(_state.Field!, sourceX, sourceY, width, height, destinationX, destinationY);
        }
    }

    /// <summary>A map entry applies the deferred map and puts the view at the player's place.</summary>
    public void PresentMapEntry(MapEntitiesDeclared entry)
    {
        // Without a held scene map this does nothing.
        if (_deferredMap is not { Hold: true })
        {
            return;
        }
        ApplyDeferredMap();
        // The view is placed at the entry's first row when that row is present.
        if (entry.Rows[0].Row is { Present: true } player)
        {
            _map.LoadViewAt(player.X, player.Y);
        }
    }

    public void EndSceneMap() => ApplyDeferredMap();

    private SceneMap CaptureMap()
    {
        FieldState field = _state.Field!;
        // Captured as held: the layout is copied, and the live array is kept as SourceLayout.
        return new SceneMap(_state.Saved.Map, field.Layout.ToArray(), field.Roof, field.Area, field.Layout, true);
    }

    private void PutMap(SceneMap data)
    {
        FieldState field = _state.Field!;
        // The layout is copied again on the way in, so the SceneMap's array is never edited by the
        // field.
        _state.Saved.Map = data.Map;
        (field.Layout, field.Roof, field.Area) = (data.Layout.ToArray(), data.Roof, data.Area);
    }

    internal void HoldSceneStart(SceneMap start)
    {
        // The state after script setup becomes the held scene map, and the state captured before
        // setup is shown meanwhile.
        SceneMap after = CaptureMap();
        PutMap(start);
        _deferredMap = after;
    }

    internal SceneMap CaptureSceneStart() => CaptureMap();

    /// <summary>Runs a step against the held scene map, then puts the shown map back.</summary>
    internal void RunMachine(Action step)
    {
        // Without a held scene map the step runs on the shown state directly.
        if (_deferredMap is not { Hold: true })
        {
            step();
            return;
        }
        SceneMap before = CaptureMap();
        PutMap(_deferredMap);
        // The finally block stores the step's result as the held map and restores the shown map
        // even when the step throws.
        try
        {
            step();
        }
        finally
        {
            _deferredMap = CaptureMap();
            PutMap(before);
        }
    }

    public void PlaceView(int x, int y, int target = 0, (int RailCells, int SourceX, int SourceY, int Period)? scroll = null)
        => _map.PlaceView(x, y, target, scroll);

    public void PresentMapEntryView(int x, int y) => _map.LoadViewAt(x, y);

    private void ApplyDeferredMap()
    {
        // Cleared before applying, so later calls see no deferred map.
        SceneMap? data = _deferredMap;
        if (data is null)
        {
            return;
        }
        _deferredMap = null;
        FieldState field = _state.Field!;
        // A changed map number rebuilds the view and leaves the visit; the same map only repaints.
        bool mapChanged = data.Map != _state.Saved.Map;
        if (mapChanged)
        {
            _state.Saved.Map = data.Map;
        }
        (field.Layout, field.Roof, field.Area) = (data.Layout.ToArray(), data.Roof, data.Area);
        if (mapChanged)
        {
            RebuildMap();
            LeaveVisit();
            GD.Print($"FIELD GAME map load: map {data.Map} at ({field.Entities[PlayerSlot].X},{field.Entities[PlayerSlot].Y}) " +
                $"facing {field.Entities[PlayerSlot].Facing}, {field.Entities.Count(e => e.Present)} entities (frame {Frame})");
        }
        // A held map becomes the game's recorded map and layout, so the next Adopt does not treat
        // it as a new map; a null SourceLayout falls back to the field's layout.
        if (data.Hold)
        {
            _gameMap = data.Map;
            _gameLayout = data.SourceLayout ?? field.Layout;
        }
        _gameLayoutStamp = LayoutStampOf(field);
        if (!mapChanged)
        {
            _map.Repaint();
        }
    }

    public sealed record MapEntryTable(MapEntitiesDeclared Entry) : ScriptEvent
    {
        /// <summary>
        /// Built once from the entry's rows and roles when the record is created.
        /// </summary>
        public EntitiesDeclared Declaration { get; } = new EntitiesDeclared(Entry.Rows, Entry.Roles);
    }

    /// <summary>
    /// Layout is the array applied; SourceLayout, when set, is the array Adopt compares by
    /// reference; Hold marks a scene's working map.
    /// </summary>
    internal sealed record SceneMap(int Map, MapCellInfo[] Layout, RoofState Roof, FieldArea Area,
        MapCellInfo[]? SourceLayout = null, bool Hold = false);
}
