using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Data.Graphics;
using SF2.Core.Field;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Core.Sound;
using SF2.Host.Battle;
using SF2.Host.Audio;
namespace SF2.Host.Field;

public partial class FieldScreen
{
    private FieldMenuScreen? _menu;
    private FieldScriptPlayer? _script;
    private int _quakeAmplitude;
    private bool _walkStood;
    private FieldActors? _visit;
    private FieldActors? _bound;
    private int _visitMap = -1;
    /// <summary>
    /// A fixed seed gives the same shake offsets on every run.
    /// </summary>
    private readonly Random _shakeRandom = new Random(1525);

    /// <summary>The field menu over the game's state; it is created once.</summary>
    public FieldMenuScreen GameMenuScreen()
    {
        // Created once and reused; the menu reads the state through a callback, so it always sees
        // the current one.
        if (_menu is null)
        {
            _menu = new FieldMenuScreen { ZIndex = 1001, Audio = Audio };
            AddChild(_menu);
            _menu.Setup(_content, () => _state, CommitMenu);
        }
        return _menu;
    }

    private static int LayoutStampOf(FieldState field)
    {
        int stamp = 17;
        foreach (MapCellInfo cell in field.Layout)
        {
            stamp = stamp * 31 + HashCode.Combine(cell.Block, cell.Passage, cell.Trigger);
        }
        return stamp;
    }

    private Walk? _walk;

    /// <summary>Called on each tick the player stands at rest.</summary>
    public Action? PlayerArrived { get; set; }

    /// <summary>True while the player's walk is still moving.</summary>
    public bool PlayerArriving => _walk is { } walk && !walk.AtRest(PlayerSlot);

    /// <summary>True while a menu or a script has stopped the walk.</summary>
    public bool WalkFrozen => _walkStood || ScriptRunning;

    public Func<bool>? GameArriving { get; set; }

    /// <summary>The player takes one step toward <paramref name="direction"/> without loading a warp.</summary>
    public void PresentStep(FieldDirection direction)
    {
        if (_game is null)
        {
            return;
        }
        EnsureWalk().Present(direction);
    }

    public void DropWalk()
    {
        _walk = null;
        LeaveVisit();
    }

    private void ArrivalFrame()
    {
        if (_walk is { } walk && walk.AtRest(PlayerSlot))
        {
            PlayerArrived?.Invoke();
        }
    }

    /// <summary>True on a frame where a held B with a direction makes the game's walk tick twice.</summary>
    private bool SprintFrame()
    {
        // Sprint needs a game, a walk, no menu, script, quit or slide, a walkable or arriving
        // game, a held B and some direction.
        if (SprintEnabled && _game is not null && _walk is not null && !MenuOpen && !ScriptRunning && !Quitting && _map.Slide is null
            && ((GameWalkable?.Invoke() ?? false) || (GameArriving?.Invoke() ?? false))
            && (PadInput.Held & PadButtons.B) != 0)
        {
            return PadInput.Directions != 0;
        }
        return false;
    }

    private static FieldDirection? DirectionOf(PadDirections reduced)
    {
        // Right wins over Left and Down over Up when both are held; Up with Right gives UpRight,
        // no direction gives null.
        int x = reduced.HasFlag(PadDirections.Right) ? 1 : reduced.HasFlag(PadDirections.Left) ? -1 : 0;
        int y = reduced.HasFlag(PadDirections.Down) ? 1 : reduced.HasFlag(PadDirections.Up) ? -1 : 0;
        return (x, y) switch
        {
            (0, -1) => FieldDirection.Up,
            (0, 1) => FieldDirection.Down,
            (-1, 0) => FieldDirection.Left,
            (1, 0) => FieldDirection.Right,
            (1, -1) => FieldDirection.UpRight,
            (-1, -1) => FieldDirection.UpLeft,
            (-1, 1) => FieldDirection.DownLeft,
            (1, 1) => FieldDirection.DownRight,
            _ => null,
        };
    }

    public bool DebugMenuKeys { get; set; }

    public bool MenuOpen => _menu is { Open: true };

    public void OpenMenu()
    {
        if (MenuOpen)
        {
            return;
        }
        if (_menu is null)
        {
            _menu = new FieldMenuScreen { ZIndex = 1001, Audio = Audio };
            AddChild(_menu);
            _menu.Setup(_content, () => _state, CommitMenu);
        }
        _menu.Begin();
    }

    /// <summary>
    /// The action button on a field with no game: the game's own interaction over the field's
    /// state — the person faced talks, else the spot is searched, else the field menu opens — its
    /// messages and questions shown in the field menu's windows, and its end state taken back.
    /// </summary>
    private void OnInteract()
    {
        if (MenuOpen)
        {
            return;
        }
        GameSession session = GameSession.Resume(_state, _content.GameSessionData());
        IReadOnlyList<GameEvent> events;
        try
        {
            events = session.Interact();
        }
        catch (NotSupportedException refused)
        {
            GD.Print("FIELD INTERACT REFUSED: " + refused.Message.Replace('\n', ' '));
            return;
        }
        GameMenuScreen().Begin(new SessionMenuRun(session) { Opened = events });
    }

    public bool MenuPress(Command command)
    {
        if (MenuOpen)
        {
            _menu!.Press(command);
            return true;
        }
        if (DebugMenuKeys && command == Command.Info)
        {
            OpenMenu();
            return true;
        }
        return false;
    }

    public string MenuReport() => _menu?.Report() ?? "";

    /// <summary>
    /// The menu's end state becomes the field's. Under a game the session keeps it, and the game's
    /// screen hands it to the field (<see cref="Adopt"/>) once the menu has closed.
    /// </summary>
    private void CommitMenu(GameState end)
    {
        if (_game is not null)
        {
            return;
        }
        FieldState field = _state.Field!;
        FieldState source = end.Field!;
        // The menu's arrays are taken as they are, not copied; the area is not taken.
        field.Layout = source.Layout;
        field.Roof = source.Roof;
        field.Entities = source.Entities;
        field.Roles = source.Roles;
        field.PendingEvent = source.PendingEvent;
        field.TextCursor = source.TextCursor;
        field.DialogueNames = source.DialogueNames;
        field.DialogueNumber = source.DialogueNumber;
        field.EventRelativePosition = source.EventRelativePosition;
        _state.Saved = end.Saved;
        _state.PlayerType = end.PlayerType;
        _state.EgressMap = end.EgressMap;
        _state.Raft = end.Raft;
        // A warp the menu left pending (EGRESS) loads its map, as a step's warp does.
        if (field.PendingEvent is { Kind: MapEventKind.Warp } warp)
        {
            LoadWarp(warp);
            return;
        }
        // The view repaints only if the menu left the shown map in place.
        if (_state.Saved.Map == _shownMap)
        {
            _map.Repaint();
        }
    }

    public void SetScreenShake(int amplitude) => _quakeAmplitude = amplitude;

    public int ScreenShakeAmplitude => _quakeAmplitude;

    /// <summary>Shakes the map view by a random offset while an amplitude is set.</summary>
    internal void TickQuake()
    {
        // The view may already have been freed after a map swap.
        if (!IsInstanceValid(_map))
        {
            return;
        }
        if (_quakeAmplitude > 0)
        {
            // Next's upper bound is exclusive, so amplitude 2 gives offsets from -2 to 2; zero or
            // less puts the view back at the origin.
            _map.Position = new Vector2(_shakeRandom.Next(-_quakeAmplitude, _quakeAmplitude + 1),
                _shakeRandom.Next(-_quakeAmplitude, _quakeAmplitude + 1));
            return;
        }
        if (_map.Position != Vector2.Zero)
        {
            _map.Position = Vector2.Zero;
        }
    }

    public bool ScriptRunning => _script is { Running: true };

    /// <summary>Starts a field script; a script that loads a map holds the scene's starting map until it ends.</summary>
    public void StartScript(ScriptSet set, ScriptLabel entry, FieldScriptWorld world, bool autoText, string shots,
        Func<IReadOnlyList<byte>, ActPointer?>? inline = null, (int, bool, bool)? entryPortrait = null,
        IReadOnlyDictionary<int, uint>? unknownNatives = null, ScriptEntry? entrySource = null,
        IReadOnlyDictionary<int, ActorSnapshot>? entryActors = null, string? entryActorsRefusal = null)
    {
        (int Level, bool Held) fade = _script?.LatchedFade ?? (0, false);
        // The old script's fade is read first, then retired; the new script starts from it.
        _script?.RetireFade();
        _script = new FieldScriptPlayer
        {
            ZIndex = 1000,
            Sound = PlaySound,
            MusicWaiting = () => MusicWaiting,
            FieldNode = this,
            EntryPortrait = entryPortrait,
            UnknownNatives = unknownNatives,
            EntrySource = entrySource,
            EntryActors = entryActors,
            EntryActorsRefusal = entryActorsRefusal,
            LatchedFade = fade,
        };
        AddChild(_script);
        // The start map is captured before Setup and held after it, so a script that loads maps
        // ends back on the map its loads left deferred.
        SceneMap? start = set.Segments.Any(segment => segment.Lines.Any(line => line.Command is LoadMapAndFadeIn or LoadMap))
            ? CaptureSceneStart() : null;
        _script.Setup(_content, _state, _map, set, entry, world, autoText, shots, inline);
        if (start is not null)
        {
            HoldSceneStart(start);
        }
    }

    public AudioService? Audio { get; set; }

    public void PlaySound(SoundCommand sound) => Audio?.Play(sound);

    private bool ScriptPress(Command command) => _script?.Press(command) ?? false;

    private bool MusicWaiting => Audio?.WaitingForMusicEnd ?? false;

    public string ScriptReport() => _script?.Report() ?? "";

    /// <summary>The actor table of the current map's visit, if one is loaded for it.</summary>
    internal FieldActors? Visit => _visit is null || _visitMap != _state.Saved.Map ? null : _visit;

    /// <summary>Binds the session's actor table to this field and makes it the visit.</summary>
    private FieldActors Take(FieldActors owned)
    {
        // Binding happens once per table; the callbacks read this field's state, flags and layout.
        if (_bound == owned)
        {
            (_visit, _visitMap) = (owned, owned.Map);
            return owned;
        }
        owned.Bind(flag => _state.Saved.SetFlags.Contains(flag),
            index => _state.Field!.Layout[index],
            () => _state.Field?.Area is { } area ? area.RaisedLayerStart() : (0, 0),
            ActorSound);
        _bound = owned;
        (_visit, _visitMap) = (owned, owned.Map);
        // The walk is dropped so the next one runs over this table.
        _walk = null;
        GD.Print($"FIELD ACTORS the session's table: map {owned.Map}, {Enumerable.Range(0, 49).Count(s => owned[s].Present)} slots, "
            + $"{Enumerable.Range(0, 49).Count(s => owned.MovesOnItsOwn(s))} moving on their own (walkers, patrols, pacers), "
            + $"{Enumerable.Range(0, 49).Count(s => owned.IsHeld(s))} held");
        return owned;
    }

    internal ActscriptLibrary? VisitLibrary => Visit?.Library;

    private FieldActorsSetup VisitSetup(int map) =>
        _content.VisitSetup(map, flag => _state.Saved.SetFlags.Contains(flag),
            index => _state.Field!.Layout[index],
            () => _state.Field?.Area is { } area ? area.RaisedLayerStart() : (0, 0),
            ActorSound, _game is not null);

    /// <summary>Loads the actor table for a map entry, or takes the session's table made for that entry.</summary>
    private void EnterVisit(MapEntitiesDeclared entry)
    {
        int map = _state.Saved.Map;
        // The session's table is taken only when it was made for this very entry object.
        if (_game?.Actors is { } session && ReferenceEquals(session.Entry, entry))
        {
            Take(session);
            return;
        }
        _visit = Perf.Time("field.actors.load",
            () => FieldActors.FromMapLoad(VisitSetup(map) with { DeclaredStarts = _content.DeclaredWalkers(_state, entry) }, entry));
        _visitMap = map;
        _walk = null;
        GD.Print($"FIELD ACTORS map load: map {map}, {entry.Rows.Count(r => r.Row.Present)} slots, "
            + $"{Enumerable.Range(0, 49).Count(s => _visit!.RunsLoop(s))} running a loop of their own, "
            + $"{Enumerable.Range(0, 49).Count(s => _visit!.MovesOnItsOwn(s))} moving on their own (walkers, patrols, pacers), "
            + $"{Enumerable.Range(0, 49).Count(s => _visit!.IsHeld(s))} held");
    }

    private void LeaveVisit()
    {
        _visit = null;
        _visitMap = -1;
        _walk = null;
    }

    /// <summary>The current visit, the session's table for this map, or a table built from the state's rows.</summary>
    private FieldActors EnsureVisit()
    {
        // Order: the current visit, then the session's table for this map, then a table built from
        // the state's present rows.
        if (Visit is { } visit)
        {
            return visit;
        }
        if (_game?.Actors is { } session && session.Map == _state.Saved.Map)
        {
            return Take(session);
        }
        int map = _state.Saved.Map;
        FieldState field = _state.Field!;
        FieldActors actors = new FieldActors(VisitSetup(map) with { DeclaredStarts = _content.FieldDeclaredStarts(_state, default(ScriptEntry)) });
        for (int slot = 0; slot < 49 && slot < field.Entities.Length; slot++)
        {
            FieldEntity row = field.Entities[slot];
            if (row.Present)
            {
                actors.Place(slot, row, row.X * 384, row.Y * 384, row.Facing, row.Look);
            }
        }
        IReadOnlyList<int> started = actors.RunDeclaredLoops(field.Entities);
        (_visit, _visitMap) = (actors, map);
        GD.Print($"FIELD ACTORS from the state: map {map}, {field.Entities.Count(e => e.Present)} slots, "
            + $"{started.Count} declared loop(s), walker(s) or follower(s) started");
        return actors;
    }

    private void ActorSound(int word)
    {
        // A running script receives actor sounds; otherwise they play directly.
        if (_script is { Running: true } script)
        {
            script.ActorSound(word);
            return;
        }
        GD.Print($"SOUND {word:X4}");
        Audio?.Play(SoundCommand.FromWord(word));
    }

    public void TurnSlot(int? slot, int facing)
    {
        if (slot is { } turned)
        {
            _walk?.Turn(turned, facing);
        }
    }

    /// <summary>The walk over the current visit; a new walk takes the map's sprite callbacks.</summary>
    private Walk EnsureWalk()
    {
        // A walk over a different table than the current visit is rebuilt, and the new one takes
        // the map's sprite and camera callbacks.
        if (_walk is not null && _walk.Actors != EnsureVisit())
        {
            _walk = null;
        }
        if (_walk is null)
        {
            _walk = new Walk(this, _content, _state, EnsureVisit());
            _map.Presentation = _walk.PresentationDelegate;
            _map.AnimationCounter = _walk.AnimationCounter;
            _map.SpriteDrawn = _walk.SpriteDrawn;
            _map.CameraUpdated = _walk.CameraUpdated;
        }
        return _walk;
    }

    private void TickWalk() => EnsureWalk().Tick();

    private void RepaintMap() => _map.Repaint();
}
