using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Core.Sound;
using SF2.Core.Text;
using SF2.Host.Battle;
using Godot;
using Environment = System.Environment;

namespace SF2.Host.Field;

/// <summary>
/// Runs one script-driven field scene. The script is compiled and executed by SF2.Core's
/// script machine; the events it produces are handed to the cutscene playback, and the
/// answer to a yes/no question resumes the machine.
/// </summary>
public sealed partial class FieldScriptPlayer : Node2D, ICutsceneStage, IGameFrameTick
{
    const int ViewWidth = 256, ViewHeight = 224, Cell = 384;
    const int TransitionFrames = 46, MosaicFrames = 48;
    const int NodFrames = 40, ShakeFrames = 42, ShiverFrames = 30;

    const int Pixel = 16;

    // The message window's text rectangle; the host draws the dialogue box itself.
    const int DialogueWidth = 29, DialogueHeight = 8;
    const int YesNoFrames = 20;

    RomContent _content = null!;
    GameState _state = null!;
    FieldState _field = null!;
    MapView _map = null!;
    MemberScreenSource _members = null!;
    ScriptMachine _machine = null!;
    FieldScriptWorld _world = null!;
    // The shared cell offsets (FieldEntity.DrawnAt): the scene moves through them directly,
    // and the map only reads them when the player steps.
    (int X, int Y, int Facing)?[] _drawn = null!, _drawnTo = null!;
    public new Action<SoundCommand>? Sound { get; set; }
    public Func<bool>? MusicWaiting { get; set; }
    public static int? AutoTextWait { get; set; }
    /// <summary>The portrait to open before the machine's first event.</summary>
    public (int, bool, bool)? EntryPortrait { get; set; }
    public ScriptEntry? EntrySource { get; set; }
    bool _autoText;
    string? _shots;
    /// <summary>One field visit, dropped in rather than started: script events come through
    /// Feed, and the answers go to SessionAnswer.</summary>
    bool _sessionMode;
    Question? _sessionPending;
    public Action<Answer>? SessionAnswer { get; set; }
    public Action? SessionDone { get; set; }
    public long FrameOrigin { get; set; }
    FieldEntity[] _previousEntities = null!;
    /// <summary>The latched screen brightness. Set before Setup* when the scene is dropped
    /// in rather than run from the prologue.</summary>
    public (int, bool) LatchedFade
    {
        get => (_fadeLevel, _fadeWhite);
        init
        {
            // Init-only, so the latched fade can be set only when the player is created.
            _fadeLevel = value.Item1;
            _fadeWhite = value.Item2;
        }
    }
    public IReadOnlyDictionary<int, ActorSnapshot>? EntryActors { get; set; }
    public string? EntryActorsRefusal { get; set; }
    public FieldScreen? FieldNode { get; set; }
    public bool Running => _running;
    EntityRoles _startRoles = null!;
    /// <summary>The portrait the machine's opening MessagePortrait brings up is already
    /// opened at its start.</summary>
    bool _entryPortraitPending;
    /// <summary>The host's wait for a power-table text to go: the machine does not run on
    /// until the window is gone.</summary>
    bool _pressWaiting;
    const int YesNoRestFrames = 10, YesNoLead = 1;
    /// <summary>The pause before a yes/no answer shows; ticked down explicitly because the
    /// host's own timers stop on the game's pause menu.</summary>
    int _answerRest;
    int _pressWaitBegan;
    /// <summary>The pad state when the current yes/no line's own paging press registered - the
    /// question may only open once that press is gone.</summary>
    int? _promptReadyAt;
    CutscenePlayback? _playback;
    bool _playbackDone;
    /// <summary>The machine events already handed over.</summary>
    int _consumed, _counted;
    int _textboxes;
    int? _shotTextbox;
    int _effectShots;
    bool _shotYesNo;
    int _textboxStart;
    int _textboxLine;
    bool _windowUp;
    /// <summary>The open window's question (null between events).</summary>
    Question? _question;
    /// <summary>Yes/no: the choice's highlight (0 "Yes", 1 "No") and the frame counter the
    /// highlight's blink starts from.</summary>
    int _yesChoice;
    int _yesAge;
    /// <summary>The answer the open question's menu produced.</summary>
    Answer? _answer;
    /// <summary>The session's answered questions.</summary>
    int _sessionAnswerCount;
    // The brightness and flash overlays.
    ColorRect _fade = null!, _flash = null!;
    /// <summary>The setting a fade is working toward (0 normal, 7 black, 128 white).</summary>
    int _fadeSetting;
    /// <summary>Whether the setting has been applied to _fadeLevel yet.</summary>
    bool _fadeStepped;
    /// <summary>Frames to hold each step of a fade for.</summary>
    int _fadeHold;
    int _fadeLevel;
    bool _fadeWhite;
    int _flashFrames, _flashAge;
    int _stormFrames, _stormAge;
    /// <summary>The player's entities as this field's loader put them in place.</summary>
    FieldActors? _actors;
    /// <summary>The visit's own snapshot when one is dropped in; otherwise _actors.</summary>
    FieldActors? _visit;
    bool _usesVisit;
    /// <summary>The run's entry declaration: seeds the scene's records.</summary>
    MapEntitiesDeclared? _seedEntry;
    /// <summary>The scene's stand-in library.</summary>
    ActscriptLibrary _sceneRefs = null!;
    Func<IReadOnlyList<byte>, ActPointer?> _inlineActscript = null!;
    /// <summary>The field's other actscript libraries in link order.</summary>
    IReadOnlyList<ActscriptLibrary>? _otherLibraries;
    IReadOnlyDictionary<int, ActorStart> _entryStarts = null!;
    EntityRoles _callRoles = null!;
    int _waitStarted;
    bool _waitCounting;
    (int, int, int)?[] _sceneDrawn = null!;
    int _frame, _events, _questions, _moves, _moveFrames;
    int _fades, _flashes, _quakes, _transitions, _created, _hidden, _storms, _nods;
    /// <summary>FieldEffect_Nod: the frames left in its shake.</summary>
    int _nodFrames;
    string? _refusal;
    bool _finished;
    bool _hold;
    Question? _pendingAfterGate;
    bool _inGameFrame;
    bool _sceneTicked;
    bool _tracedWaiting, _tracedWindow;
    int _v1Traced;
    int? _v1Ordinal;
    int _v1Texts;
    /// <summary>The typing trace (TSF2_TV8).</summary>
    static readonly bool TypeLog = Environment.GetEnvironmentVariable("TSF2_TV8") is not null;
    /// <summary>The scene's host-side trace (TSF2_FIELD_SCENE).</summary>
    static readonly bool SceneTrace = Environment.GetEnvironmentVariable("TSF2_FIELD_SCENE") is not null;
    int _sceneTraced;
    /// <summary>
    /// Switched by the same variable as SceneTrace.
    /// </summary>
    static readonly bool TextTrace = Environment.GetEnvironmentVariable("TSF2_FIELD_SCENE") is not null;
    static readonly bool FadeTrace;
    int _tracedGlyphs;
    bool _traceScrolled;
    bool _traceArrow;

    /// <summary>The deferred scene start of a dropped-in session: the library, the drawn cells,
    /// the cells moved to, and the actor starts.</summary>
    (ActscriptLibrary library, (int, int, int)?[]? drawn, (int, int, int)?[]? movingTo,
        IReadOnlyDictionary<int, ActorStart>? starts)? _sceneSetup;
    bool _gateClosed;
    ActorGate? _gate;
    ScriptEvent? _gateEvent;

    const int OrientationRegular = 0, OrientationFlipped = 2;

    const int SetSpriteFrames = 1;
    const int FadeBlack = 7, FlashFrames = 8;

    DialoguePage? _pageShown;
    ImageTexture? _pageTexture;

    public void Setup(RomContent content, GameState state, MapView map, ScriptSet set,
        ScriptLabel entry, FieldScriptWorld world, bool autoText, string shots,
        Func<IReadOnlyList<byte>, ActPointer?>? inline = null)
    {
        // Without a lookup, no inline table is ever found.
        _inlineActscript = inline ?? (_ => null);
        _content = content;
        _state = state;
        _field = state.Field ?? throw new ArgumentException(
            "a field script runs on a map (GameState.Field)", nameof(state));
        _map = map;
        _world = world;
        _autoText = autoText;
        _shots = shots;
        // Taken before the scene moves anything. CheckEndCells measures the end cells against this
        // snapshot.
        _previousEntities = _field.Entities.ToArray();
        // A copy, so the scene's role changes leave the starting roles intact.
        _startRoles = EntityRoles.Copy(_field.Roles);
        _presence = new bool?[_field.Entities.Length];
        _spriteOverrides.Clear();
        _members = new MemberScreenSource(content, () => state.Saved);
        _machine = new ScriptMachine(set, entry, world);
        _sceneRefs = world.SceneActscripts;
        _entryStarts = content.FieldDeclaredStarts(state, EntrySource);
        try
        {
            // A refusal reported before the start goes the same way as one the scene start raises.
            if (EntryActorsRefusal is { } eaRefusal)
                throw new NotSupportedException(eaRefusal);
            StartScene(world.SceneActscripts, null, null, new HashSet<int>(), null);
        }
        catch (NotSupportedException refused)
        {
            // Drawn before the refused so the overlay is the scene's last pixels.
            AddOverlays();
            Refuse(refused);
            return;
        }
        // The map hooks are installed only after the scene started. A refused scene leaves the map
        // unhooked.
        _map.Presentation = Drawn;
        _map.FollowPosition = EntityPosition;
        _map.DeferFollow = true;
        _map.SkipNextFollowStep = true; // the spawn's pass already went to +8/2
        _map.AnimationCounter = SceneCounter;
        _map.SpriteDrawn = SceneSpriteDrawn;
        _map.Tint = TintOf;
        _map.Presence = IsPresent;
        _map.EntityView = EntityRow;
        AddOverlays();
        // Drives the machine up to its first window, or to its end.
        Resume();
    }

    /// <summary>The machine's sound command on its way to the host's player. TSF2_FIELD_SCENE
    /// marks where in the machine's timeline it came.</summary>
    void PlayScriptSound(SoundCommand sound)
    {
        GD.Print($"SOUND {sound.Command:X4}");
        SF2.Host.Field.SceneTrace.Sound(TraceFrameNow(), sound.Command, "script");
        Sound?.Invoke(sound);
    }

    CutscenePlayback NewPlayback() => new(_all, this, null, PlayScriptSound,
        () => MusicWaiting?.Invoke() ?? false)
    {
        OnHostSound = PlayTextSound,
        OnBleep = PlayBleep,
        OnMusic = PlayMapMusic,
    };

    /// <summary>The playback's music on the map's own player.</summary>
    void PlayMapMusic(SoundCommand music)
    {
        GD.Print($"MUSIC {music.Command:X4}");
        SF2.Host.Field.SceneTrace.Sound(TraceFrameNow(), music.Command, "map");
        Sound?.Invoke(music);
    }

    /// <summary>The playback's bleep word as a sound command.</summary>
    void PlayBleep(int word)
    {
        GD.Print($"BLEEP {word:X4}");
        SF2.Host.Field.SceneTrace.Sound(TraceFrameNow(), word, "bleep");
        if (TextTrace) GD.Print($"TEXTTRACE-E {_frame} BLEEP {word:X4}");
        Sound?.Invoke(SoundCommand.FromWord(word));
    }

    /// <summary>The text's sound word the window plays while typing.</summary>
    void PlayTextSound(int word)
    {
        GD.Print($"TEXT {word:X4}");
        SF2.Host.Field.SceneTrace.Sound(TraceFrameNow(), word, "text");
        if (TextTrace) GD.Print($"TEXTTRACE-E {_frame} TEXT {word:X4}");
        Sound?.Invoke(SoundCommand.FromWord(word));
    }

    /// <summary>A window slide's sound.</summary>
    void PlayHostSound(SoundCommand sound)
    {
        GD.Print($"HOST {sound.Command:X4}");
        SF2.Host.Field.SceneTrace.Sound(TraceFrameNow(), sound.Command, "window");
        if (TextTrace) GD.Print($"TEXTTRACE-E {_frame} HOST {sound.Command:X4}");
        Sound?.Invoke(sound);
    }

    void AddOverlays()
    {
        // The brightness and flash overlays, hidden until a fade or a flash shows them.
        _fade = new ColorRect { Color = new Color(0, 0, 0, 0), Size = new Vector2(256, 224),
            MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _flash = new ColorRect { Color = new Color(1, 1, 1, 0), Size = new Vector2(256, 224),
            MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        AddChild(_fade);
        AddChild(_flash);
        DrawFade();
        // Every window slide plays its sound through the host's window path.
        _slides.OnWindowMoved = word =>
        {
            PlayHostSound(SoundCommand.FromWord(word));
            return;
        };
        _slides.SoundAtRequest = true;
    }

    public void SetupSession(RomContent content, GameState state, MapView map, bool autoText,
        string shots = "", (int, int, int)?[]? drawn = null, (int, int, int)?[]? movingTo = null,
        FieldEntity[]? previousEntities = null, EntityRoles? previousRoles = null,
        ActscriptLibrary? library = null, Func<IReadOnlyList<byte>, ActPointer?>? inline = null,
        IReadOnlyDictionary<int, ActorStart>? starts = null, int previousMap = -1,
        FieldActors? visit = null, MapEntitiesDeclared? entry = null)
    {
        _visit = visit;
        _seedEntry = entry;
        _content = content;
        _state = state;
        _field = state.Field ?? throw new ArgumentException("a field script runs on a map (GameState.Field)", nameof(state));
        _map = map;
        _autoText = autoText;
        // An empty string means no shots are taken.
        _shots = shots.Length > 0 ? shots : null;
        _previousEntities = previousEntities;
        _startRoles = previousRoles;
        _presence = new bool?[_field.Entities.Length];
        _spriteOverrides.Clear();
        _sessionMode = true;
        _drawn = drawn;
        _drawnTo = movingTo;
        // The scene's stand-in library: the one handed in, or the field's scene actscripts.
        _sceneRefs = library ?? content.FieldSceneActscripts(state.Saved.Map);
        // The run's previous map: an inline table not found on this map is looked up on the
        // map the run began on.
        var begunOn = previousMap >= 0 ? previousMap : state.Saved.Map;
        // The current map is searched first. The map the run began on is tried only when it
        // differs.
        _inlineActscript = inline ?? (bytes =>
            content.FieldSceneInlineActscript(state.Saved.Map, bytes)
                ?? (begunOn == state.Saved.Map ? null : content.FieldSceneInlineActscript(begunOn, bytes)));
        // The other libraries apply only when the run began on another map and no library was
        // handed in.
        _otherLibraries = begunOn == state.Saved.Map || library is not null ? null :
            new[] { content.FieldEntityActscripts, content.FieldSceneActscripts(begunOn) };
        _entryStarts = starts ?? content.FieldDeclaredStarts(state, ScriptEntry.MapLoad);
        // The scene itself starts when the first events are handed over.
        _sceneSetup = (_sceneRefs, drawn, movingTo, null);
        _members = new MemberScreenSource(content, () => state.Saved);
        // Unlike Setup, the map is hooked here before any scene exists, and nothing is resumed.
        // Events arrive through Feed.
        _map.Presentation = Drawn;
        _map.FollowPosition = EntityPosition;
        _map.DeferFollow = true;
        // The default's trailing tick
        // already served the spawn (note: no SkipNextFollowStep on the scripted path).
        _map.AnimationCounter = SceneCounter;
        _map.SpriteDrawn = SceneSpriteDrawn;
        _map.Tint = TintOf;
        _map.Presence = IsPresent;
        _map.EntityView = EntityRow;
        AddOverlays();
    }

    public void RebindMap(MapView map)
    {
        _map = map;
        _map.Presentation = Drawn;
        _map.FollowPosition = EntityPosition;
        _map.DeferFollow = true;
        _map.AnimationCounter = SceneCounter;
        _map.SpriteDrawn = SceneSpriteDrawn;
        _map.Tint = TintOf;
        _map.Presence = IsPresent;
        _map.EntityView = EntityRow;
    }

    public void Feed(IReadOnlyList<ScriptEvent> events, Question? pending, bool more)
    {
        _sessionPending = pending;
        // A pending question means events will follow its answer, so the batch is handed as one
        // with more to come.
        Hand(events, more || pending is not null);
    }

    void Hand(IReadOnlyList<ScriptEvent> events, bool more)
    {
        // The deferred scene start runs only while no actors are placed. A refusal here stops the
        // scene before any event reaches the playback.
        if (_actors is null && _sceneSetup is { } s)
        {
            try
            {
                if (_visit is { } visit && PlaysOnVisit(visit, s.library, events))
                    UseVisit(visit);
                else if (_seedEntry is { } seed && seed.Rows.Any(r => r.Slot == FieldScreen.PlayerSlot && r.Row.Present))
                    StartSceneAt(seed, s.library);
                else StartScene(s.library, s.drawn, s.starts, ActorSlots(events), s.movingTo);
            }
            catch (NotSupportedException refused) { Refuse(refused); return; }
        }
        // Opened before the first event plays: the machine's opening MessagePortrait then
        // finds the host already on its path.
        if (_playback is null)
        {
            _playback = NewPlayback();
            if (EntryPortrait is { } entry)
            {
                _playback.OpenPortraitAtEntry(entry.Item1, entry.Item2, entry.Item3);
                _entryPortraitPending = true;
            }
        }
        // _all keeps every event ever handed. The playback reads it, and the wait index above
        // depends on it.
        _all.AddRange(events);
        foreach (var e in events) _queued.Enqueue(e);
        _hold = more;
        // Held before Release so the batch's windows do not close until Release decides.
        _playback.HoldWindows = true;
        _playbackDone = false;
        Release();
    }

    /// <summary>Releases queued events until the next wait or the end of the batch; the wait
    /// itself is the paced gate's business.</summary>
    void Release()
    {
        // Nothing is released before the first Hand creates the playback.
        if (_playback is null || _queued.Count == 0)
            return;
        var batch = new List<ScriptEvent>();
        while (_queued.Count > 0)
        {
            var e = _queued.Dequeue();
            batch.Add(e);
            // Reset for each event. It is set only when the gate opens a wait on this event.
            _waitIndex = -1;
            // The entity roles the current stream's last declaration stored.
            if (e is EntitiesDeclared eid)
                _callRoles = eid.Roles;
            // A bare map entry table also carries roles. Whichever declaration comes last in the
            // stream wins.
            if (e is FieldScreen.MapEntryTable bare)
                _callRoles = bare.Entry.Roles;
            Gate(e);
            // Index in _all of the event just dequeued. This holds because _all and _queued take
            // every event in the same order. Example: 10 events in _all with 4 still queued gives
            // index 5. The loop stops there, so later events wait for the gate.
            if (_waitSlot >= 0) { _waitIndex = _all.Count - _queued.Count - 1; break; }
        }

        _playback.Append(batch);
        // Windows stay held while more events are expected or some are still queued, so a window
        // is not closed between batches.
        _playback.HoldWindows = _hold || _queued.Count > 0;
    }

    /// <summary>Drives the machine until the next window event is ready to hand over or the
    /// scene ends.</summary>
    void Resume()
    {
        // When a field screen is attached, the machine runs through it rather than directly.
        try { if (FieldNode is { } fs) fs.RunMachine(_machine.Resume); else _machine.Resume(); }
        catch (NotSupportedException refused) { Refuse(refused); return; }
        // A refusal ends the scene, so no events are handed.
        PlayNewEvents();
    }

    void PlayNewEvents()
    {
        // The machine's event list only grows, and _consumed counts what has been handed. Example:
        // 12 events with 9 consumed gives 3 fresh.
        var fresh = _machine.Events.Skip(_consumed).ToArray();
        if (fresh.Length > 0)
        {
            _consumed = _consumed + fresh.Length;
            Hand(fresh, _machine.Pending is not null);
        }
        else if (_machine.Pending is { } question)
        {
            // A cutscene's stream may have left windows unhanded; they come through first.
            if (_queued.Count > 0 || _waitSlot >= 0)
            {
                _pendingAfterGate = question;
                return;
            }

            Ask(question);
        }
        else if (_queued.Count > 0 || _waitSlot >= 0)
            return;
        else
            Finish();
    }

    /// <summary>Opens the yes/no question's choice, with the selection sound when the dialogue
    /// window is up.</summary>
    void Ask(Question question)
    {
        // Only yes/no questions are handled. Any other kind is an error, not a refusal, so Refuse
        // does not catch it.
        if (question is not YesNoQuestion)
            throw new InvalidOperationException("the script machine asked a " + question.GetType().Name + "; the script engine asks only yes/no");
        _question = question;
        _questions++;
        _promptReadyAt = null;
        _answerRest = 0;
        if (SceneTrace) GD.Print($"FIELD SCENE event q Question f{TraceFrameNow()}");
        _yesChoice = 0;
        _yesAge = 0;
        // The selection sound plays only when a dialogue window is already open.
        if (_playback?.DialogueUp == true)
            PlayHostSound(SoundCommand.FromWord(65));
        _yesGate.Begin(PadInput.AnyHeld);
    }

    /// <summary>Hands the answer to the session, or to the machine and plays on from it.</summary>
    void Answer(Answer answer)
    {
        // Cleared before the answer is handed on, because the machine may ask again at once. Ask
        // then sets _question afresh, and clearing afterwards would lose it.
        _question = null;
        _answer = null;
        if (_sessionMode)
        {
            _sessionAnswerCount++;
            SessionAnswer?.Invoke(answer);
            return;
        }
        try { _machine.Answer(answer); }
        catch (NotSupportedException refused) { Refuse(refused); return; }
        PlayNewEvents();
    }

    void FinishSession()
    {
        // Finishing is one-shot. Refuse also sets _finished, so a refused scene never reaches the
        // report.
        if (_finished)
            return;
        TraceScene();
        // A failed check has already gone through Refuse, which finished the scene, so the
        // teardown below must not run a second time.
        if (!CheckEndCells())
            return;
        _finished = true;
        _running = false;
        _slides.Clear();
        _map.Presentation = null;
        _map.FollowPosition = null;
        _map.DeferFollow = false;
        _map.AnimationCounter = null;
        _map.SpriteDrawn = null;
        _map.Tint = null;
        _map.Presence = null;
        _map.EntityView = null;
        _map.SetMapPalette(null);
        _actors = null;
        _queued.Clear();
        _map.Camera.Follow(0);
        _map.Camera.SpeedOverride = 0;
        QueueRedraw();
        GD.Print($"FIELD SCRIPT length: {_frame} frames, camera follows slot {_map.Camera.FollowSlot}");
        if (SceneTrace) GD.Print($"FIELD SCENE end f{TraceFrameNow()}");
        SF2.Host.Field.SceneTrace.End(this, TraceFrameNow());
        GD.Print("FIELD SCRIPT: " + Report());
        PrintHold();
        SessionDone?.Invoke();
    }

    /// <summary>Checks, in debug builds, that the actors ended on the cells the rules require;
    /// a failed check refuses the scene.</summary>
    bool CheckEndCells()
    {
        // Only in debug builds, and only while the actors are still on the map they were
        // placed on.
        if (!Godot.OS.IsDebugBuild() || _actors is null || _state.Saved.Map != _actorsMap)
            return true;
        // A map-change stream puts the party where the next map's own install places its
        // cells (a map load is the native cluster's business).
        if (_all.Any(e => e is MapLoaded or MapReset or MapReloaded or WarpQueued))
            return true;
        try
        {
            var strays = _actors.RequireCells(_field, _previousEntities, _world?.PendingStarts);
            GD.Print("FIELD SCRIPT END CELLS: the table stands on the rules' cells; left out: " +
                FieldActors.Skipped(strays));
            return true;
        }
        catch (NotSupportedException refused) { Refuse(refused); return false; }
    }

    void Finish()
    {
        // Finishing is one-shot. Refuse also sets _finished, so a refused scene never reaches the
        // report.
        if (_finished)
            return;
        TraceScene();
        if (!CheckEndCells())
            return;
        _finished = true;
        _running = false;
        // Only a started scene hands its map back. A session belongs to its visit.
        if (!_sessionMode)
            FieldNode?.EndSceneMap();
        _slides.Clear();
        // The map's own drawn presentation and transform are restored.
        _map.Presentation = null;
        _map.FollowPosition = null;
        _map.DeferFollow = false;
        _map.AnimationCounter = null;
        _map.SpriteDrawn = null;
        _map.Presence = null;
        _map.EntityView = null;
        _map.SetMapPalette(null);
        _actors = null;
        _queued.Clear();
        _map.Camera.Follow(0);
        _map.Camera.SpeedOverride = 0;
        QueueRedraw();
        GD.Print($"FIELD SCRIPT length: {_frame} frames");
        if (SceneTrace) GD.Print($"FIELD SCENE end f{TraceFrameNow()}");
        SF2.Host.Field.SceneTrace.End(this, TraceFrameNow());
        if (_shots is { Length: > 0 })
            Shot("final");
        GD.Print($"FIELD SCRIPT: {_consumed} events, {_textboxes} textboxes, {_questions} questions, {_moves} moves ({_moveFrames} frames), {_transitions} transitions, {_created} created, {_hidden} hidden, {_fades} fades, {_flashes} flashes, {_quakes} quakes, {_storms} storms");
        PrintHold();
        // Only flags 0 through 29 are listed as joined.
        GD.Print($"FIELD SCRIPT STATE: joined [{string.Join(",", _state.Saved.SetFlags.Where(f => f is >= 0 and < 30))}], " +
            $"followers [{string.Join(",", _field.Roles.Followers)}], flags [{string.Join(",", _state.Saved.SetFlags)}]");
    }

    /// <summary>The ROM addresses of native routines the runtime does not know, by call number.</summary>
    public IReadOnlyDictionary<int, uint>? UnknownNatives { get; set; }

    /// <summary>A refusal's message on one line, with an unknown native's call number
    /// replaced by its ROM address.</summary>
    string NamedConstruct(string message)
    {
        // If there is no match or no address for the number, the message passes through with only
        // its whitespace changed.
        var match = Regex.Match(message, @"native routine #(\d+)");
        if (UnknownNatives is { } natives && match.Success &&
            natives.TryGetValue(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), out var address))
            message = $"script command 0A calls the native routine at ROM address 0x{address:X6}, which is not in the NativeRoutine set, so its effects are not known (CallUnknownNative)";
        // Newlines and tabs become spaces so the refusal logs on one line.
        return message.Replace('\n', ' ').Replace('\t', ' ');
    }

    /// <summary>Stops the scene on a script the engine cannot play, restores the map and
    /// reports the reason.</summary>
    void Refuse(NotSupportedException refused)
    {
        // With _finished set, later Finish and FinishSession calls return early. With _running
        // cleared, GameFrame stops ticking.
        _refusal = refused.Message;
        _running = false;
        _finished = true;
        _slides.Clear();
        _map.Presentation = null;
        _map.FollowPosition = null;
        _map.DeferFollow = false;
        _map.AnimationCounter = null;
        _map.SpriteDrawn = null;
        _map.Presence = null;
        _map.EntityView = null;
        _map.Tint = null;
        _map.SetMapPalette(null);
        // The visit's snapshot is released only when this scene used it, and this must happen
        // before _actors is dropped.
        if (_usesVisit)
            _actors?.EndWait();
        _actors = null;
        _queued.Clear();
        _map.Camera.Follow(0);
        _map.Camera.SpeedOverride = 0;
        QueueRedraw();
        // A native the runtime names by number gets its address in the message.
        var message = NamedConstruct(refused.Message);
        GD.Print("FIELD SCRIPT REFUSED: " + message);
        SF2.Host.Field.SceneTrace.Refused(this, TraceFrameNow(), message);
    }

    public void GameFrame()
    {
        if (!_running)
            return;
        // Counts only frames the scene runs, which is the length the finish report prints.
        _frame++;
        _inGameFrame = true;
        // The flag is cleared even when a frame throws.
        try { RunGameFrame(); }
        finally { _inGameFrame = false; }
    }

    void RunGameFrame()
    {
        _slides.Frame(false);
        // Motion and scene ticks come before the camera follow, so the camera tracks this frame's
        // positions.
        TickMotion();
        TickScene();
        // The scene is the map's clock: its motion draw follows at the same step the game's does.
        if (_map.DeferFollow && Godot.GodotObject.IsInstanceValid(_map))
            _map.FollowCamera();
        TickFades();
        TickEffectShots();
        TickBlink();
        // An unfinished playback takes the frame. The question ticks only once the playback is
        // done.
        if (_playback is { } p && !_playbackDone)
            TickPlayback(p);
        else if (_question is not null)
            TickQuestion();
        else if (_queued.Count > 0 || _waitSlot >= 0 || _pendingAfterGate is not null || _gateClosed)
        {
            // The closed-gate signal is one-shot. The playback ticks again in the same frame, so
            // events the gate releases start without a frame's delay.
            _gateClosed = false;
            TickGate();
            if (_playback is { } p2 && !_playbackDone)
                TickPlayback(p2);
        }
        TraceScene();
        TraceSceneV1();
        QueueRedraw();
    }
}
