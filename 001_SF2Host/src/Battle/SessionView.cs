using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Script;
using SF2.Core.Sound;

namespace SF2.Host.Battle;

/// <summary>What the counterpart sees of one camp's battle: the same engine and its interface, paced for
/// watching. The engine has already resolved the turn; what is paced here is the watching: the walk, the
/// targeting window and the focused unit's blink, the battlescene, cutscenes, deaths, and the log catching up.</summary>
public sealed class SessionView : IBattleView
{
    public const int TextPause = 75;
    public const int PlayerTextPause = 30;
    /// <summary>
    /// Length of the fade into the scene. SceneOut reuses it and ends at clock 45.
    /// </summary>
    public const int SceneIn = 48;
    public const int BlackAfterScene = 20;    // the field stays black this long after the scene
    private const int ActorWindowsOpen = 22;
    private const int ActorWindowsClose = 10;
    private const int TargetWindowOpens = 27;
    private const int TargetFlightOpens = 7;
    /// <summary>
    /// Frames in one group's death animation, 0 to 69.
    /// </summary>
    private const int DeathFrames = 70;
    /// <summary>
    /// Command byte released through when the death cry is due.
    /// </summary>
    private const int DeathCry = 116;

    private readonly BattleInteraction _ui;
    private TurnPresentation? _turn;
    private Phase _phaseValue;
    private long _frames;
    private int _wait;
    private BattleState? _shown;
    private int _shownLog;
    private int _previousLogCount;
    private int _localRevision;
    private bool _viewSettled;
    private bool _deathSoundPlayed;
    private int _turnSoundIndex;
    private readonly BattlesceneTables? _sceneTables;
    private readonly BattleData? _sceneData;
    private readonly SceneMotion? _motion;
    private bool _actorFacesDown;
    private int _phaseAge;
    private bool _advance;
    private int _serial;
    private int _sceneClock;
    private int _sceneTicks;
    private readonly CutsceneSupport? _support;
    private int _logScanned;
    private CutscenePlayback? _cut;
    private BattleState? _cutEnd;
    private IReadOnlyList<string>? _visibleCache;
    private int _sceneReturns;
    private (int, int) _sceneShownHp;

    private Phase _phase
    {
        get => _phaseValue;
        set
        {
            if (TurnLog) Godot.GD.Print($"TURNLOG frame {_frames} actor {_turn?.Actor} ai {_turn?.IsAi} -> {value}");
            _phaseValue = value;
        }
    }

    public System.Action<int>? HostSound { get; set; }
    public System.Action<int>? Bleep { get; set; }

    private readonly List<SoundCommand> _sounds = new();
    private List<SoundCommand> _turnSounds = new();
    private int _firstSceneSound = -1;
    private int _lastSceneSound = -1;
    public IReadOnlyList<SoundCommand> DrainSounds()
    {
        SoundCommand[] sounds = _sounds.ToArray();
        _sounds.Clear();
        return sounds;
    }
    /// <summary>A pending turn's sounds are released one at a time at the real beat. <see cref="FlushTurnSounds"/>
    /// carries everything that is left.</summary>
    private void NextTurnSound()
    {
        if (_turnSoundIndex < _turnSounds.Count)
            _sounds.Add(_turnSounds[_turnSoundIndex++]);
    }
    /// <summary>Releases the next sound only while it still belongs to the turn's scene.</summary>
    private void NextSceneSound()
    {
        // Strictly below the last scene command, so that command stays for EndScene or
        // FlushTurnSounds to release.
        if (_turnSoundIndex < _lastSceneSound) NextTurnSound();
    }
    public bool BattleMusicDue { get; private set; }
    /// <summary>The cue stays due until it is actually taken.</summary>
    public bool TakeBattleMusicDue()
    {
        bool due = BattleMusicDue;
        BattleMusicDue = false;
        return due;
    }

    /// <summary>Releases a pending turn's sounds the scene did not take, keeping the command phase's state.</summary>
    private void FlushTurnSounds()
    {
        // A turn with scene commands whose last one has not gone out yet gets battle music marked
        // due here, the same as EndScene does.
        if (_firstSceneSound >= 0 && _turnSoundIndex <= _lastSceneSound) BattleMusicDue = true;
        while (_turnSoundIndex < _turnSounds.Count) NextTurnSound();
    }
    /// <summary>Releases through the first command with the given command byte.</summary>
    private void NextTurnSoundThrough(int command)
    {
        while (_turnSoundIndex < _turnSounds.Count)
        {
            SoundCommand sound = _turnSounds[_turnSoundIndex++];
            _sounds.Add(sound);
            // Only the low byte of the command is compared.
            if ((sound.Command & 0xff) == command) return;
        }
    }
    private readonly Queue<TurnPresentation> _queue = new();
    private readonly List<UnitWalk> _walks = new();
    private readonly Random _shake = new(1522);
    /// <summary>The log window as the player sees it: the whole of the engine's log while the field waits, and
    /// while the watching is busy the prefix the watching has reached.</summary>
    private IReadOnlyList<string> _logView = [];
    private readonly List<int> _dying = new();
    private int _deathFrame = -1;
    private readonly Queue<IReadOnlyList<int>> _deathGroups = new();
    private readonly Dictionary<int, (int X, int Y)> _deathCell = new();
    private readonly HashSet<int> _pendingDeaths = new();
    private readonly Dictionary<TurnPresentation, List<PendingCutscene>> _turnCutscenes = new(ReferenceEqualityComparer.Instance);
    private readonly Queue<PendingCutscene> _orphans = new();
    private readonly List<(int Start, int End)> _hidden = new();
    private int _visibleCount = -1;
    private int _visibleHidden = -1;

    public SessionView(BattleSession session, BattlesceneTables? sceneTables = null, BattleData? sceneData = null,
        SceneMotion? motion = null, CutsceneSupport? cutscenes = null)
    {
        _support = cutscenes;
        _sceneTables = sceneTables;
        _sceneData = sceneData;
        _motion = motion;
        _ui = new BattleInteraction(session);
        // Picks up turns the session resolved before the view existed, counting the whole log as
        // not yet shown.
        Collect(0);
    }

    /// <summary>
    /// _shown is the watched snapshot; null means the engine's live state.
    /// </summary>
    public BattleState State => _shown ?? _ui.State;
    /// <summary>
    /// The local counter makes the view's own changes, such as log reveals or cutscene starts,
    /// count as a new revision while the engine's stays the same.
    /// </summary>
    public int Revision => _ui.Revision + _localRevision;
    public BattleSession Session => _ui.Session;

    public IReadOnlyList<string> Log => Busy ? _logView : Visible(_ui.Log, _ui.Log.Count);
    /// <summary>The first <paramref name="count"/> lines, without those of turns whose lines were never shown.</summary>
    private IReadOnlyList<string> Visible(IReadOnlyList<string> lines, int count)
    {
        if (_hidden.Count == 0)
            return lines.Count != count ? lines.Take(count).ToArray() : lines;
        if (_visibleCache is null || _visibleCount != count || _visibleHidden != _hidden.Count)
        {
            // Start and End are half-open indexes into the full log. Filtering therefore comes
            // after Take, so indexes keep their full-log positions. _hidden is only ever appended
            // to, so its count identifies its contents for the cache key.
            _visibleCache = lines.Take(count).Where((_, i) => !_hidden.Any(h => i >= h.Start && i < h.End)).ToArray();
            _visibleCount = count;
            _visibleHidden = _hidden.Count;
        }
        return _visibleCache;
    }
    public List<string> CutsceneNotShown { get; } = new();
    public string Prompt
    {
        get
        {
            if (Busy)
                return BusyActor >= 0 ? _ui.Session.NameOf(BusyActor) + "'s turn." : "";
            return _ui.Prompt;
        }
    }
    /// <summary>
    /// Between turns this falls back to the next queued actor, and to -1 when only cutscenes
    /// remain.
    /// </summary>
    private int BusyActor => _turn?.Actor ?? (_queue.Count > 0 ? _queue.Peek().Actor : -1);
    public IReadOnlyList<string> Menu => Busy ? [] : _ui.Menu;
    private IReadOnlyList<SF2.Core.Battle.Loop.CellHighlight>? _lastCore;
    private IReadOnlyList<CellHighlight> _highlights = [];
    public IReadOnlyList<CellHighlight> Highlights
    {
        get
        {
            if (Busy) return _turn is { IsAi: true } ? AiHighlights() : [];
            IReadOnlyList<SF2.Core.Battle.Loop.CellHighlight> core = _ui.Highlights;
            // Rebuilt only when the engine hands out a new list instance.
            if (!ReferenceEquals(core, _lastCore))
            {
                _lastCore = core;
                _highlights = core.Select(h =>
                    new CellHighlight(h.X, h.Y, h.Kind == SF2.Core.Battle.Loop.HighlightKind.Move ? HighlightKind.Move
                        : h.Kind == SF2.Core.Battle.Loop.HighlightKind.Range ? HighlightKind.Range
                        : HighlightKind.Target)).ToArray();
            }
            return _highlights;
        }
    }

    private IReadOnlyList<CellHighlight> _aiHighlights = [];
    private (Phase, int, bool) _aiHighlightsKey = ((Phase)(-1), -1, false);
    /// <summary>The walking unit's own range while it walks, then the area of its action while the
    /// targeting windows are up.</summary>
    private IReadOnlyList<CellHighlight> AiHighlights()
    {
        if (_turn is null) return [];
        // The reveal waits for the view to settle after the walk, and for the first 21 frames of
        // the targeting window.
        bool revealed = _phase == Phase.AfterWalk ? _viewSettled
            : _phase == Phase.TargetWindow ? _wait > 6
            : true;
        // A frame that changes none of these keeps the list the last one built.
        var key = (_phase, _turn.Actor, revealed);
        // Revealed is part of the key, so the list is rebuilt the frame the reveal changes.
        if (key == _aiHighlightsKey) return _aiHighlights;
        _aiHighlightsKey = key;
        return _aiHighlights = revealed ? BuildAiHighlights(_turn) : [];
    }
    private IReadOnlyList<CellHighlight> BuildAiHighlights(TurnPresentation turn)
    {
        switch (_phase)
        {
            case Phase.Windows:
            case Phase.Walking:
                // The range is measured from the actor's cell at the start of the turn, in the
                // start state.
                Combatant? actor = turn.Start.Combatants.FirstOrDefault(c => c.Index == turn.Actor);
                return actor is null ? [] : _ui.Session.MovementRangeCells(turn.Start, turn.Actor,
                    new GridPoint(actor.X, actor.Y)).Select(p => new CellHighlight(p.X, p.Y, HighlightKind.Move)).ToArray();
            case Phase.AfterWalk:
                return _viewSettled ? ActionHighlights(turn) : [];
            case Phase.TargetFlight:
                return ActionHighlights(turn);
            case Phase.TargetWindow:
                return _wait > 6 ? ActionHighlights(turn) : [];
            default: return [];
        }
    }
    private IReadOnlyList<CellHighlight> ActionHighlights(TurnPresentation turn)
        => ActionRangeCells(turn).Select(p
            => new CellHighlight(p.X, p.Y, HighlightKind.Range)).ToArray();
    private IReadOnlyList<GridPoint> ActionRangeCells(TurnPresentation turn)
    {
        // The first attack, spell or item event decides the area; a turn with none shows nothing.
        foreach (BattleEvent battleEvent in turn.Events)
        {
            switch (battleEvent)
            {
                case Attacked:
                    return _ui.Session.AttackRangeCellsOf(turn.Moved, turn.Actor);
                case SpellCast cast:
                    return _ui.Session.SpellRangeCellsOf(turn.Moved, turn.Actor,
                        new SpellSlot(cast.Spell, cast.Level));
                case ItemUsed item:
                    return _ui.Session.ItemRangeCellsOf(turn.Moved, turn.Actor, item.Item);
            }
        }
        return [];
    }
    public bool Busy => _turn is not null || _queue.Count > 0 || _cut is not null || _orphans.Count > 0;
    /// <summary>The focused unit's own windows are up while nothing is being watched, or while the watched
    /// turn has them open; never during a cutscene.</summary>
    public bool ActorWindowsUp => _cut is null && (!Busy || _actorWindows);
    /// <summary>The running cutscene sequence, or null between sequences.</summary>
    public CutscenePlayback? Cutscene => _cut;
    public int CutscenesShown { get; private set; }
    /// <summary>The dialogues shown, across every sequence.</summary>
    public int CutsceneDialogues { get; private set; }
    public int CutsceneEvents { get; private set; }
    public int CutsceneBlockCopies { get; private set; }
    public int CutsceneFacings { get; private set; }
    public int CutsceneMoves { get; private set; }

    private int _returnFocus = -1;
    private (int X, int Y) _returnCell = (-1, -1);
    /// <summary>The combatant the targeting points at while the targeting is shown, or -1.</summary>
    public int TargetFocus
    {
        get
        {
            if (_turn is null || _phase is not (Phase.TargetFlight or Phase.TargetWindow)) return -1;
            return _target ?? -1;
        }
    }
    /// <summary>The system-driven unit's sprite blinks from its arrival through the first part of the
    /// targeting window.</summary>
    public bool ActorBlinking => _turn is { IsAi: true }
        && (_phase is Phase.AfterWalk or Phase.TargetFlight
            || (_phase == Phase.TargetWindow && _wait > 6));
    public bool ActorFacesDown => _turn is not null && _actorFacesDown;
    /// <summary>The members dying together in the current death animation; empty when none.</summary>
    public IReadOnlyList<int> Dying
        => _deathFrame < 0 ? [] : _dying;
    /// <summary>The units defeated during the current turn whose death animation has not played yet.</summary>
    public IReadOnlyCollection<int> PendingDeaths => _pendingDeaths;
    /// <summary>The cell a pending unit keeps until its death animation has played.
    /// <c>(-1, -1)</c> when the unit has no pending cell.</summary>
    public (int X, int Y) PendingDeathCell(int combatant)
        => _deathCell.GetValueOrDefault(combatant, (-1, -1));
    /// <summary>Frames elapsed in the current death animation, -1 when none.</summary>
    public int DeathFrame => _deathFrame;
    public int CursorRadius
    {
        get
        {
            if (_turn is not null && (_phase is Phase.TargetFlight or Phase.TargetWindow)) return AiCursorRadius();
            return _ui.CursorRadius;
        }
    }
    private int AiCursorRadius()
    {
        if (_turn is null) return 0;
        foreach (BattleEvent battleEvent in _turn.Events)
        {
            if (battleEvent is SpellCast cast) return _ui.Session.SpellRadiusOf(new SpellSlot(cast.Spell, cast.Level));
            if (battleEvent is ItemUsed item) return _ui.Session.ItemRadiusOf(item.Item);
        }
        return 0;
    }
    public bool TargetWindowUp => _targetWindow;

    // ---- The battlescene: the action, seen. ----
    public BattlesceneShow? Scene => _scene;
    /// <summary>Scenes that ran to their end and returned to the field.</summary>
    public int SceneReturns => _sceneReturns;
    /// <summary>The combatant the field returns to after a scene, and its cell.</summary>
    public int ReturnFocus => _returnFocus;
    public (int X, int Y) ReturnCell => _returnCell;
    public int ScenesShown { get; private set; }
    public int AnimatedScenesShown { get; private set; }
    public int SpellScenesShown { get; private set; }
    /// <summary>Turns whose scene could not be built and were shown as text.</summary>
    public int ScenesRefused { get; private set; }
    public string LastNotAnimated { get; private set; } = "";
    public string LastRefusal { get; private set; } = "";

    private BattlesceneShow? _scene;
    private BattlesceneShow? _pending;
    private int? _target;
    private bool _prepared;
    private bool _actorWindows;
    private bool _targetWindow;

    public void AdvanceScene() { _advance = true; _cut?.Press(); }

    /// <summary>Whether a button is under the finger right now.</summary>
    public void SetSceneButtonHeld(bool anyButton, bool actionButton)
    {
        _anyButton = anyButton; _actionButton = actionButton;
    }
    private bool _anyButton;
    private bool _actionButton;

    /// <summary>Presses through every dialogue wait of a cutscene as soon as it opens.</summary>
    public static bool AutoText { get; set; }

    /// <summary>The field's brightness around the battlescene: 0 is clear and -7 is black.</summary>
    public int FieldFade { get; private set; }
    public bool SceneTransition => _phase is Phase.SceneIn or Phase.Scene or Phase.SceneOut;

    public int AiTurnsShown { get; private set; }
    public ViewStage Stage => Busy ? ViewStage.Observe : _ui.IsSteering ? ViewStage.Steer : _ui.IsMenuOpen ? ViewStage.Menu : _ui.IsTargeting ? ViewStage.Target : ViewStage.Observe;
    /// <summary>The interface's focus: the watched turn's actor while busy, else the player's own.</summary>
    public int Actor => Busy ? BusyActor : _ui.Actor;
    public void SteerFacing(int facing)
    {
        if (Actor >= 0) _ui.Session.SteerFacing(Actor, facing);
    }
    public bool CanWalk(int x, int y) => !Busy && _ui.CanWalk(x, y);

    public (int X, int Y) ActorStart => (_ui.ActorStart.X, _ui.ActorStart.Y);

    public IReadOnlyList<(int X, int Y)> PathFromStart(int x, int y) => _ui.PathFromStart(x, y).Select(p => (p.X, p.Y)).ToArray();
    public int MenuStart => _ui.MenuStart;
    public IReadOnlyList<bool> MenuEnabled => Busy ? [] : _ui.MenuEnabled;
    public MenuMode MenuMode => Busy ? MenuMode.None : _ui.MenuMode;
    public IReadOnlyList<SpellOption> SpellOptions => Busy ? [] : _ui.SpellOptions;
    public IReadOnlyList<ItemOption> ItemOptions => Busy ? [] : _ui.ItemOptions;
    public IReadOnlyList<ItemOption> TradeOptions => Busy ? [] : _ui.TradeOptions;
    public IReadOnlyList<EquipOption> EquipOptions(SF2.Core.Battle.Rules.EquipKind kind) => Busy ? [] : _ui.EquipOptions(kind);
    public string SpellNameAsStored(int spell) => _ui.Session.SpellNameAsStored(spell);
    public string ItemNameAsStored(int item) => _ui.Session.ItemNameAsStored(item);
    public int SpellMpCost(int slot, int level) => _ui.Session.SpellMpCost(slot, level);

    /// <summary>The land effect of a cell for the acting unit; while busy it is cached until the actor or
    /// the cell changes.</summary>
    public int LandEffectPercent(int x, int y)
    {
        if (!Busy) return _ui.LandEffectPercent(x, y);
        if (Actor < 0) return -1;
        var key = (Actor, x, y);
        // Cached per actor and cell while busy.
        if (key != _landKey)
        {
            _landKey = key;
            _landPercent = _ui.Session.LandEffectPercent(Actor, new GridPoint(x, y));
        }
        return _landPercent;
    }
    private (int, int, int) _landKey = (-1, -1, -1);
    private int _landPercent;
    /// <summary>The walks to watch since the last read.</summary>
    public IReadOnlyList<UnitWalk> DrainWalks()
    {
        UnitWalk[] walks = _walks.ToArray();
        _walks.Clear();
        return walks;
    }

    public void Confirm(int x, int y)
    {
        // Input is ignored while anything is being watched.
        if (Busy) return;
        int logBefore = _ui.Log.Count;
        _ui.Confirm(x, y);
        Collect(logBefore);
    }

    public void Cancel()
    {
        if (Busy) return;
        _ui.Cancel();
    }

    public void ChooseMenuItem(int index)
    {
        if (Busy) return;
        int logBefore = _ui.Log.Count;
        _ui.ChooseMenuItem(index);
        Collect(logBefore);
    }

    public void ChooseSpellAtLevel(int index, int level)
    {
        if (Busy) return;
        int logBefore = _ui.Log.Count;
        _ui.ChooseSpellAtLevel(index, level);
        Collect(logBefore);
    }

    public bool OpenGive() => !Busy && _ui.OpenGive();
    public void BeginGive(int slot) { if (!Busy) _ui.BeginGive(slot); }
    public void Equip(SF2.Core.Battle.Rules.EquipKind kind, int? slot) { if (!Busy) _ui.Equip(kind, slot); }
    public void Drop(int slot) { if (!Busy) _ui.Drop(slot); }

    private void Collect(int logBefore)
    {
        _ui.DrainMoves();
        IReadOnlyList<TurnPresentation> turns = _ui.DrainTurns();
        ClaimCutscenes(turns);
        // Cutscenes are gathered before this return, so a call that resolved no turn still queues
        // them.
        if (turns.Count == 0) return;
        _previousLogCount = logBefore;
        foreach (TurnPresentation turn in turns) _queue.Enqueue(turn);
        // The field stays at the first queued turn's start and the log at its pre-call length. The
        // engine's already resolved outcome is revealed only as it is watched.
        _shown = _queue.Peek().Start;
        _shownLog = _previousLogCount;
        ShowLog();
    }

    private readonly Dictionary<int, int> _taken = new();

    private sealed record PendingCutscene(BattleEvent Lead, IReadOnlyList<ScriptEvent> Events)
    {
        // A cutscene not led by a region or defeat-text start plays before the turn's deaths.
        public bool Defeated => Lead is not (RegionCutsceneStarted or DefeatTextStarted);
    }
    /// <summary>Cutscenes read from the session log that no turn has claimed yet, keyed by their leading event.</summary>
    private readonly Dictionary<BattleEvent, PendingCutscene> _unclaimed = new(ReferenceEqualityComparer.Instance);

    /// <summary>Gathers the cutscenes the session log gained since the last scan and hands each to the turn whose
    /// events contain its lead; the rest play on their own between turns.</summary>
    private void ClaimCutscenes(IReadOnlyList<TurnPresentation> turns)
    {
        if (_support is null) return;
        IReadOnlyList<BattleEvent> log = _ui.Session.Log;
        // A run starts either at a region or defeat-text marker, with the cutscene events after
        // it, or at a bare cutscene event that is itself the lead. Example: a marker at 10,
        // cutscene events at 11 and 12, other at 13. Here the lead is 10 with events 11 and 12,
        // and _logScanned is set to 12 so the loop's ++ resumes at 13. A marker with no events
        // after it gives an empty list.
        for (; _logScanned < log.Count; _logScanned++)
        {
            int next = _logScanned;
            if (log[next] is RegionCutsceneStarted or DefeatTextStarted) next++;
            else if (log[next] is not CutsceneEvent) continue;
            var events = new List<ScriptEvent>();
            while (next < log.Count && log[next] is CutsceneEvent cutsceneEvent)
            {
                events.Add(cutsceneEvent.Event);
                next++;
            }
            BattleEvent lead = log[_logScanned];
            // Keyed by reference, so a lead is claimed only when a turn's event list holds the
            // very same instance. Two events equal in value stay separate leads.
            _unclaimed[lead] = new PendingCutscene(lead, events);
            _logScanned = next - 1;
        }
        foreach (TurnPresentation turn in turns)
            foreach (BattleEvent battleEvent in turn.Events)
                if (_unclaimed.Remove(battleEvent, out PendingCutscene? pending))
                {
                    if (!_turnCutscenes.TryGetValue(turn, out List<PendingCutscene>? list))
                        _turnCutscenes[turn] = list = new();
                    list.Add(pending);
                }
        // Whatever no turn in this batch claimed is queued to play between turns.
        foreach (PendingCutscene orphan in _unclaimed.Values) _orphans.Enqueue(orphan);
        _unclaimed.Clear();
    }

    private void StartCutscene(PendingCutscene pending, BattleState after)
    {
        // A taken-over entity hands its place to the one it replaces.
        BattleState shown = BattleStateCopy.Clone(after);
        foreach (EntityTakenOver taken in pending.Events.OfType<EntityTakenOver>())
        {
            Combatant selected = shown.Combatants.Single(c => c.Index == taken.Entity);
            Combatant previous = shown.Combatants.Single(c => c.Index == taken.Previous);
            (previous.X, previous.Y, selected.X) = (selected.X, selected.Y, -1);
            if (previous.Hp == 0) previous.Hp = Math.Max(1, previous.HpMax);
        }
        // A defeated unit stays on the map at its death cell while the cutscene plays.
        if (pending.Defeated)
            foreach ((int index, (int x, int y)) in _deathCell)
            {
                Combatant? unit = shown.Combatants.FirstOrDefault(c => c.Index == index);
                // Only units already off the map are put back. Units still standing keep their
                // cells.
                if (unit is { X: < 0 })
                {
                    unit.X = x;
                    unit.Y = y;
                    if (index == 128 && unit.Hp == 0) unit.Hp = 1;
                }
            }
        _shown = shown;
        _cutEnd = after;
        _actorWindows = _targetWindow = false;
        // Speakers that were taken over keep the portrait and voice of the one they replaced.
        CutsceneSupport effective = _support! with { PortraitOf = (state, speaker)
            => _support.PortraitOf(state, _taken.GetValueOrDefault(speaker, speaker)),
            SpeechSfxOf = (state, speaker) => _support.SpeechSfxOf?.Invoke(state, _taken.GetValueOrDefault(speaker, speaker)) ?? 0 };
        // Cutscene code reads the snapshot while one is shown, else the engine state.
        _cut = new CutscenePlayback(pending.Events, effective, () => _shown ?? _ui.State,
            taken => { _taken[taken.Entity] = taken.Previous; _shown = _cutEnd; },
            sound => _sounds.Add(sound)) { OnHostSound = word => HostSound?.Invoke(word), OnBleep = word => Bleep?.Invoke(word) };
        _localRevision++;
    }

    private void TickCutscene(bool settled)
    {
        CutscenePlayback cut = _cut!;
        if (AutoText && cut.Waiting) cut.Press();
        cut.Tick(settled, _anyButton, _actionButton);
        if (!cut.Finished) return;
        CutscenesShown++;
        CutsceneDialogues += cut.Dialogues;
        CutsceneEvents += cut.EventsShown;
        CutsceneBlockCopies += cut.BlockCopies;
        CutsceneFacings += cut.Facings;
        CutsceneMoves += cut.Moves;
        CutsceneNotShown.AddRange(cut.NotShown);
        _cut = null;
        _shown = _cutEnd;
        // A turn's cutscene continues that turn's after-turn sequence. An orphan instead starts
        // the next queued turn, or, with none, drops the snapshot so State shows the engine again.
        if (_turn is not null) { AfterTurnPresentation(); return; }
        if (!BeginTurn() && _shown is not null) { _shown = null; _localRevision++; }
    }

    private void ShowLog()
    {
        _logView = Visible(_ui.Log, _shownLog);
        _localRevision++;
    }

    /// <summary>Advances the watching by one frame: a running cutscene, a pending orphan cutscene, the next
    /// queued turn, or the current turn's phase.</summary>
    public void Tick(bool settled)
    {
        _frames++;
        _viewSettled = settled;
        // A running cutscene holds every turn phase until it finishes.
        if (_cut is not null) { TickCutscene(settled); return; }
        if (_turn is null)
        {
            // A cutscene no turn claimed plays between turns.
            if (_orphans.TryDequeue(out PendingCutscene? orphan))
            {
                // An orphan plays over the next queued turn's start, or the live state when none
                // is queued.
                StartCutscene(orphan, _queue.Count > 0 ? _queue.Peek().Start : _ui.State);
                return;
            }
            if (!BeginTurn() && _shown is not null) { _shown = null; _localRevision++; }
            return;
        }
        _phaseAge++;
        switch (_phase)
        {
            case Phase.Focus:
                if (settled)
                {
                    _actorWindows = true;
                    _phase = Phase.Windows;
                    _wait = ActorWindowsOpen;
                }
                break;
            case Phase.Windows:
                if (--_wait <= 0)
                {
                    // A walk of a single cell is standing still and goes straight to EndWalk.
                    if (_turn.Walk.Count > 1)
                    {
                        _shown = _turn.Moved;
                        _walks.Add(new UnitWalk(_turn.Actor, _turn.Walk.Select(c => (c.X, c.Y)).ToArray()));
                        _phase = Phase.Walking;
                        // One frame, then Walking waits only for the host to report the walk
                        // settled.
                        _wait = 1;
                    }
                    else EndWalk();
                }
                break;
            case Phase.Walking:
                if (--_wait <= 0 & settled) EndWalk();
                break;
            case Phase.AfterWalk:
                if (--_wait <= 0)
                {
                    _shown = _turn.Moved;
                    _phase = Phase.TargetFlight;
                    _phaseAge = 0;
                }
                break;
            case Phase.TargetFlight:
                // _phaseAge is reset to 0 on entry and raised before the switch. The window
                // therefore opens no earlier than the second frame of TargetFlight, and only once
                // the view has settled.
                if (_phaseAge > 1 & settled)
                {
                    _targetWindow = true;
                    _phase = Phase.TargetWindow;
                    _wait = TargetWindowOpens;
                }
                break;
            case Phase.TargetWindow:
                // The sound fires exactly once, on the frame the count reaches 6, which is 21
                // frames into the window. It is the same frame the blink and the action highlights
                // stop, since both test _wait > 6. Act follows 27 frames after the window opens.
                if (--_wait == 6) HostSound?.Invoke(67);
                if (_wait <= 0) Act();
                break;
            case Phase.PlayerLead:
                if (--_wait <= 0) Act();
                break;
            case Phase.StayDelay:
                if (--_wait <= 0)
                {
                    // With the actor's windows up, the delay runs twice: 6 frames, then
                    // ActorWindowsClose more once they close.
                    if (_actorWindows) { _actorWindows = false; _wait = ActorWindowsClose; }
                    else AfterTurnPresentation();
                }
                break;
            case Phase.SceneIn:
                {
                    _sceneClock++;
                    // The field fades to black before the battlescene takes over.
                    FieldFade = -Math.Min(7, _sceneClock / 3);
                    if (_sceneClock >= SceneIn)
                    {
                        _scene = _pending;
                        _pending = null;
                        _phase = Phase.Scene;
                        FieldFade = -7;
                        _actorWindows = _targetWindow = false;
                        _target = null;
                        _sceneShaking = _sceneSettled = false;
                        _sceneTicks = 0;
                        // -2 differs from the -1 used for a closed window, so the first scene
                        // frame always traces.
                        _sceneShownHp = (-2, -2);
                        NextSceneSound();
                    }
                    break;
                }
            case Phase.Scene:
                {
                    // A tap or any held button advances the scene; the action button, or a tap,
                    // counts as held. The tap is consumed each frame.
                    bool advance = _advance || _anyButton, held = _advance || _actionButton;
                    _advance = false;
                    _scene!.Run.Tick(advance, held);
                    _sceneTicks++;
                    SceneFrame? frame = _scene.Run.Frame;
                    if (_scene.Animated)
                        foreach (SoundCommand sound in _scene.Run.DrainSounds()) _sounds.Add(sound);
                    else if (frame!.Shaking != _sceneShaking || frame.Settled && !_sceneSettled) NextSceneSound();
                    _sceneShaking = frame!.Shaking;
                    _sceneSettled = frame.Settled;
                    // Hp trace: a line only when the shown values change.
                    int ally = frame is { AllyWindow: true } ? frame.AllyHp : -1;
                    int enemy = frame is { EnemyWindow: true } ? frame.EnemyHp : -1;
                    if (SceneHpLog && (ally, enemy) != _sceneShownHp)
                    {
                        _sceneShownHp = (ally, enemy);
                        Godot.GD.Print($"battlescene {_scene.Serial} hp: frame {_sceneTicks} ally {ally} enemy {enemy}");
                    }
                    if (_scene.Run.Finished)
                    {
                        Godot.GD.Print($"battlescene {_scene.Serial} ended after {_sceneTicks} frames");
                        if (_scene.Animated) AnimatedScenesShown++;
                        if (_scene.Animated && _scene.Run.SpellsPlayed > 0) SpellScenesShown++;
                        // Read by EndScene to skip the sounds an animated scene already played.
                        _lastScenePlayedItsSounds = _scene.Animated;
                        _scene = null;
                        _sceneReturns++;
                        // The field behind the black fade already shows the turn's result.
                        _shown = _turn.End;
                        _phase = Phase.SceneOut;
                        _sceneClock = 0;
                    }
                    break;
                }
            case Phase.SceneOut:
                _sceneClock++;
                // The field stays black for BlackAfterScene frames, then brightens one step every
                // 3 frames. At clock 20 it is still -7, at 23 it is -6, and from 41 on it is 0.
                // The phase then ends once the clock passes SceneIn - 4, at clock 45.
                FieldFade = _sceneClock <= BlackAfterScene ? -7 : Math.Min(0, -7 + (_sceneClock - BlackAfterScene) / 3);
                if (_sceneClock > SceneIn - 4)
                {
                    FieldFade = 0;
                    EndScene();
                }
                break;
            case Phase.Hold:
                if (--_wait <= 0) AfterTurnPresentation();
                break;
            case Phase.DeathSpin:
                // The check runs before the increment, so it fires on the 38th frame of the spin.
                // It fires once per group, because StartDeathSpin clears _deathSoundPlayed.
                if (_deathFrame == 37 && !_deathSoundPlayed)
                {
                    _deathSoundPlayed = true;
                    NextTurnSoundThrough(DeathCry); // the cry released with the death animation
                }
                if (++_deathFrame >= DeathFrames)
                {
                    if (TurnLog) Godot.GD.Print($"DEATH-DONE frame {_frames} combatants {string.Join(",", _dying)}");
                    _deathFrame = -1;
                    _dying.Clear();
                    // The next group dies right away. Held-back sounds are flushed only after the
                    // last group.
                    if (_deathGroups.Count > 0) { StartDeathSpin(_deathGroups.Dequeue()); return; }
                    FlushTurnSounds();
                    // One frame of Hold, then AfterTurnPresentation runs the cutscenes that follow
                    // the deaths, or ends the turn.
                    _phase = Phase.Hold;
                    _wait = 1;
                }
                break;
        }
    }

    private void EndHold()
    {
        FlushTurnSounds();
        if (_turn!.IsAi)
            AiTurnsShown++;
        // The next scene's hidden log range starts where this turn's lines end.
        _previousLogCount = _turn.LogCount;
        _turn = null;
        // The next turn starts in the same frame. When none is queued, the snapshot is cleared on
        // the following Tick.
        BeginTurn();
    }

    private bool BeginTurn()
    {
        if (!_queue.TryDequeue(out _turn)) return false;
        _shown = _turn.Start;
        ShowLog();
        _prepared = false;
        _target = null;
        _targetWindow = false;
        _actorFacesDown = false;
        _turnSounds = _turn.Events.OfType<SF2.Core.Battle.Loop.SoundCommandPlayed>().Select(e => e.Sound).ToList();
        _turnSoundIndex = 0;
        // The first and last scene command: everything ahead of the first plays before any scene.
        _firstSceneSound = _turnSounds.FindIndex(s => (s.Command & 0xff) == 0xfd);
        _lastSceneSound = _turnSounds.FindLastIndex(s => (s.Command & 0xff) == 0xfd);
        // Without any scene command nothing is released here. The whole list then waits for the
        // death cry or a flush.
        if (_firstSceneSound >= 0)
            while (_turnSoundIndex < _firstSceneSound) NextTurnSound();
        if (_turn.IsAi)
        {
            _actorWindows = false;
            _phase = Phase.Focus;
        }
        else
        {
            _actorWindows = true;
            _phase = Phase.PlayerLead;
            // A player's turn skips focus, walk and targeting window, and acts after 6 frames.
            _wait = 6;
        }
        return true;
    }

    /// <summary>After the walk: a turn with a target or a scene goes on to the targeting window, any other
    /// shows its result at once.</summary>
    private void EndWalk()
    {
        TurnPresentation turn = _turn!;
        _shown = turn.Moved;
        Prepare(turn);
        if (_target is not null || _pending is not null)
        {
            // A turn with a scene but no target points the targeting at the actor itself.
            _target ??= turn.Actor;
            _phase = Phase.AfterWalk;
            _wait = TargetFlightOpens;
            return;
        }
        FinishLog(turn);
        _actorFacesDown = true;
        GroupDeaths(turn);
        // Sounds are held back while deaths or cutscenes follow, so the death cry can go out at
        // its own frame.
        if (_deathGroups.Count == 0 && !_turnCutscenes.ContainsKey(turn)) FlushTurnSounds();
        _phase = Phase.StayDelay;
        _wait = 6;
    }

    /// <summary>The action itself: its battlescene when there is one, otherwise its result on the field.</summary>
    private void Act()
    {
        TurnPresentation turn = _turn!;
        Prepare(turn);
        if (StartScene(turn)) return;
        if (turn.Events.OfType<Waited>().Any())
        {
            FinishLog(turn);
            _actorFacesDown = true;
            GroupDeaths(turn);
            if (_deathGroups.Count == 0 && !_turnCutscenes.ContainsKey(turn)) FlushTurnSounds();
            _phase = Phase.StayDelay;
            _wait = 1;
            return;
        }
        FinishAct(turn, quiet: false);
    }

    private void Prepare(TurnPresentation turn)
    {
        // EndWalk and Act both call this; only the first call of a turn builds anything.
        if (_prepared) return;
        _prepared = true;
        _pending = null;
        _target = null;
        if (_sceneTables is not null && _sceneData is not null && _motion is not null)
                try
                {
                    // _shake is seeded with a fixed value, so a given order of turns draws the
                    // same jitter every run.
                    BattlesceneAction? action = BattlesceneScript.Build(turn.Events, turn.Moved, _sceneData, true, _shake.Next);
                    // A scene is built only when the action has messages to show.
                    if (action?.Messages is { Count: > 0 })
                    {
                        BattlesceneChoice choice = BattlesceneSelection.Select(turn.Moved, _sceneData, _sceneTables,
                        action.SceneAlly, action.SceneEnemy);
                        _pending = MakeShow(turn, action, choice);
                        _target = action.Target;
                    }
                }
                catch (NotSupportedException ex) { ScenesRefused++; LastRefusal = ex.Message; }
                catch (BattlesceneStateException ex)
                {
                    // The turn is shown as text rather than with a scene built from a wrong state.
                    Godot.GD.PushError($"battlescene state is wrong, turn shown as text: {ex}");
                    ScenesRefused++; LastRefusal = ex.Message;
                }
        // Without a scene target, the first attacked target is used, then the first spell effect's
        // target. It stays null when there is neither.
        _target ??= turn.Events.OfType<Attacked>().Select(e => (int?)e.Target).FirstOrDefault()
            ?? turn.Events.OfType<SpellEffect>().Select(e => (int?)e.Target).FirstOrDefault();
    }

    /// <summary>Begins the fade into the prepared scene, remembering where the field returns to.</summary>
    private bool StartScene(TurnPresentation turn)
    {
        if (_pending is null) return false;
        _returnFocus = _target ?? turn.Actor;
        Combatant? focus = turn.Moved.Combatants.FirstOrDefault(c => c.Index == _returnFocus);
        _returnCell = focus is not null ? (focus.X, focus.Y) : (-1, -1);
        _shown = turn.Moved;
        _phase = Phase.SceneIn;
        _sceneClock = 0;
        FieldFade = 0;
        _advance = false;
        // The first scene command goes out as the fade begins, but only if no sound past it has
        // been released yet.
        if (_firstSceneSound >= 0 && _turnSoundIndex == _firstSceneSound) NextTurnSound();
        return true;
    }

    private bool _lastScenePlayedItsSounds;
    private bool _sceneShaking, _sceneSettled;
    private BattlesceneShow MakeShow(TurnPresentation turn, BattlesceneAction action, BattlesceneChoice choice)
    {
        var motion = _motion!;
        BattlesceneGraphics graphics = motion.Graphics(choice);
        var text = new BattlesceneText(motion.Text,
        i => turn.End.Combatants.FirstOrDefault(c => c.Index == i) is { } combatant ? motion.NameOf(combatant) : "",
        motion.SpellName, motion.ItemName, motion.ClassName);
        var options = new BattlesceneRunOptions
        {
            MessageSpeed = HostSettings.MessageSpeed, NoMessages = HostSettings.NoBattleMessages,
            Jitter = _shake.Next,
            SpellTilesets = motion.SpellTilesets,
            SpellTables = motion.SpellTables,
            Invocations = motion.Invocations,
            InvocationLayout = motion.InvocationLayout,
            InvocationMirrorLayout = motion.InvocationMirrorLayout,
            Before = turn.Moved.Combatants.ToDictionary(c => c.Index, c => (c.Hp, c.Mp)),
            After = turn.End.Combatants.ToDictionary(c => c.Index, c => (c.Hp, c.Mp)),
            // The status windows read the combatants as they stand before the strike.
            AllyStatus = choice.Ally is { } a ? turn.Moved.Combatants.First(c => c.Index == a).Status : StatusEffects.None,
            EnemyStatus = choice.Enemy is { } e ? turn.Moved.Combatants.First(c => c.Index == e).Status : StatusEffects.None,
            Figures = (ally, enemy) => motion.Graphics(BattlesceneSelection.Select(turn.Moved, _sceneData!, _sceneTables!, ally, enemy)),
            StatusOf = i => turn.Moved.Combatants.First(c => c.Index == i).Status,
            BackgroundSwitchesEnemy = motion.BackgroundSwitchesEnemy,
        };

        BattlesceneRun run;
        // Steps are null when the action has only messages.
        bool animateGraphics = action.Steps != null;
        if (!animateGraphics) LastNotAnimated = $"the turn's events are not an attack the script plays: {string.Join(", ", turn.Events.Select(x => x.GetType().Name).Distinct())}";
        // A sequence that cannot be staged falls back to its message steps.
        try
        {
            run = new BattlesceneRun(graphics, choice, motion.Animations, motion.Fade, animateGraphics ? action.Steps! : action.MessageSteps(), text, options);
        }
        catch (NotSupportedException ex) when (animateGraphics)
        {
            LastNotAnimated = ex.Message;
            animateGraphics = false;
            run = new BattlesceneRun(graphics, choice, motion.Animations, motion.Fade, action.MessageSteps(), text, options);
        }
        // Dodged strikes in this scene.
        var dodges = turn.Events.OfType<Attacked>().Where(y => y.Dodged).ToList();
        if (dodges is not null && dodges.Count > 0)
            Godot.GD.Print($"battlescene {_serial + 1} dodges: {string.Join(", ", dodges.Select(d => $"{d.Target} dodges {d.Attacker}'s {d.Kind} at {CellDistance(turn.Moved, d.Attacker, d.Target)} cells"))}");
        // Double strikes: target and per-hit damage.
        if (SceneHpLog)
            if (turn.Events.OfType<Attacked>().Where(@as => @as.Attacker == action.Actor).GroupBy(at => at.Target).FirstOrDefault(g => g.Count() >= 2) is { } double0)
                Godot.GD.Print($"battlescene {_serial + 1} double: attacker {action.Actor} target {double0.Key} hits {double0.Count()} damage {string.Join("+", double0.Select(dy => dy.Dodged ? 0 : dy.Damage))}");
        Godot.GD.Print($"battlescene {_serial + 1}: actor {action.Actor}, target {action.Target?.ToString() ?? "-"}, {(animateGraphics ? "animated" : "idle")}, {action.Messages.Count} messages [{string.Join(",", action.Messages.Select(m => m.Text))}], events {string.Join(", ", turn.Events.Select(x => x.GetType().Name).Distinct())}");
        // Pre-increment, so the serial matches the _serial + 1 in the traces above.
        return new BattlesceneShow(++_serial, action, choice, turn.Moved, turn.End, run, graphics, animateGraphics);
    }

    private static int CellDistance(BattleState state, int a, int b)
        => state.Combatants.FirstOrDefault(c => c.Index == a) is { } p && state.Combatants.FirstOrDefault(c => c.Index == b) is { } q ? Math.Abs(p.X - q.X) + Math.Abs(p.Y - q.Y) : -1;

    private void EndScene()
    {
        ScenesShown++;
        BattleMusicDue = true;
        _scene = null;
        // A scene that played its turn's sounds skips past them; the scene's last command plays either way.
        if (_lastScenePlayedItsSounds)
            while (_turnSoundIndex < _lastSceneSound) _turnSoundIndex++;
        while (_turnSoundIndex <= _lastSceneSound) NextTurnSound();
        _lastScenePlayedItsSounds = false;
        // These lines were shown inside the scene, so Visible drops them from the log window. The
        // range runs from the previous turn's log count to this turn's.
        _hidden.Add((_previousLogCount, _turn!.LogCount)); // the scene showed this turn's lines itself
        FinishAct(_turn, quiet: true);
    }

    private void FinishLog(TurnPresentation turn)
    {
        _shown = turn.End;
        _shownLog = turn.LogCount;
        ShowLog();
    }
    /// <summary>Shows the action's result and holds before the next step: a pause when the turn added lines
    /// to the log, otherwise a single frame.</summary>
    private void FinishAct(TurnPresentation turn, bool quiet)
    {
        // Taken before FinishLog moves _shownLog. This is what tells whether the turn added lines
        // the player has not seen yet.
        bool mid = turn.LogCount > _shownLog;
        FinishLog(turn);
        _actorWindows = _targetWindow = false;
        _target = null;
        GroupDeaths(turn);
        if (_deathGroups.Count == 0 && !_turnCutscenes.ContainsKey(turn)) FlushTurnSounds();
        _phase = Phase.Hold;
        // Scene turns hold one frame, since their lines were already read in the scene. Otherwise
        // a turn with new lines holds 75 frames for the system and 30 for the player, and one with
        // none holds 1.
        _wait = quiet ? 1 : mid ? (turn.IsAi ? TextPause : PlayerTextPause) : 1;
    }

    /// <summary>The turn's deaths, in the order the engine reports them, grouped between turn starts and
    /// after-turn effects; each group dies together in one animation.</summary>
    private void GroupDeaths(TurnPresentation turn)
    {
        _deathGroups.Clear();
        _deathCell.Clear();
        List<int>? group = null;
        void flush()
        {
            if (group is { Count: > 0 }) _deathGroups.Enqueue(group);
            group = null;
        }
        // Example: Defeated 3, Defeated 5, AfterTurnEffect, Defeated 7 gives the groups [3, 5] and
        // [7].
        foreach (BattleEvent battleEvent in turn.Events)
        {
            if (battleEvent is TurnStarted or AfterTurnEffect) { flush(); continue; }
            if (battleEvent is not Defeated defeated) continue;
            (group ??= []).Add(defeated.Combatant);
        }
        flush();
        // The cells come from the state before the action, which still holds every member on the
        // map.
        foreach (int member in _deathGroups.SelectMany(g => g))
            if (turn.Moved.Combatants.FirstOrDefault(c => c.Index == member) is { } c)
                _deathCell[member] = (c.X, c.Y);
        RefreshPendingDeaths();
    }

    private void RefreshPendingDeaths()
    {
        _pendingDeaths.Clear();
        foreach (IReadOnlyList<int> group in _deathGroups)
            foreach (int member in group) _pendingDeaths.Add(member);
    }

    /// <summary>Cutscenes of a turn split at its deaths: those led by cutscene events play before the death
    /// animations, region and defeat-text cutscenes after them.</summary>
    private readonly Queue<PendingCutscene> _cutBeforeDeaths = new(), _cutAfterDeaths = new();

    /// <summary>Runs the turn's cutscenes and death animations in order, then ends the turn.</summary>
    private void AfterTurnPresentation()
    {
        // Removing the entry splits a turn's cutscenes only once. Later calls, one after each
        // cutscene or death group, read only the two queues.
        if (_turn is not null && _turnCutscenes.Remove(_turn, out List<PendingCutscene>? cutscenes))
            foreach (PendingCutscene cutscene in cutscenes)
                (cutscene.Defeated ? _cutBeforeDeaths : _cutAfterDeaths).Enqueue(cutscene);
        // Order: cutscenes that play before deaths, then each death group, then region and
        // defeat-text cutscenes, then the turn ends. Each step returns here through TickCutscene
        // or Hold.
        if (_cutBeforeDeaths.Count > 0) { StartCutscene(_cutBeforeDeaths.Dequeue(), _turn!.End); return; }
        if (_deathGroups.Count > 0) { StartDeathSpin(_deathGroups.Dequeue()); return; }
        if (_cutAfterDeaths.Count > 0) { StartCutscene(_cutAfterDeaths.Dequeue(), _turn!.End); return; }
        EndHold();
    }

    private void StartDeathSpin(IReadOnlyList<int> dead)
    {
        // Called after the group is dequeued, so the members now dying leave PendingDeaths.
        RefreshPendingDeaths();
        _dying.Clear();
        _dying.AddRange(dead);
        _deathFrame = 0;
        _deathSoundPlayed = false;
        _phase = Phase.DeathSpin;
        if (TurnLog) Godot.GD.Print($"DEATH frame {_frames} combatants {string.Join(",", dead)} frames {DeathFrames}");
    }

    /// <summary>
    /// Read once when the type is first used.
    /// </summary>
    private static readonly bool TurnLog = Environment.GetEnvironmentVariable("SF2_TURN_LOG") == "1";
    private static readonly bool SceneHpLog = Environment.GetEnvironmentVariable("SF2_SCENE_HP_LOG") == "1";

    private enum Phase
    {
        Focus,
        Windows,
        Walking,
        AfterWalk,
        TargetFlight,
        TargetWindow,
        StayDelay,
        PlayerLead,
        SceneIn,
        Scene,
        SceneOut,
        DeathSpin,
        Hold,
    }
}
