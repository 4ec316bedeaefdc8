using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Field;
using SF2.Core.Field.Rules;
using SF2.Core.Script;

namespace SF2.Core.Game;

/// <summary>One game, played event by event: MODE.ASM's dispatch.
/// <see cref="ExploreMode"/> (field.asm:170) to <see cref="BattleMode"/>
/// (field.asm:168) to <see cref="ExploreMode"/> again, with the
/// reset/new-game modes (newgame.asm) behind it.</summary>
/// <remarks>
/// MODE.ASM is the one mode switch, and three forwards in play-battle.md
/// pointed at it for it: a field trigger that is not on its map starts the
/// battle through <c>InitStartNewBattle</c>, which returns to MODE.ASM
/// (play-battle.md §12, the <c>noscript</c> chain movement.asm:518 to 226 to
/// mode_battle), and <c>GotoResetMode</c> (initstat.asm:283) is the
/// destructor every story mode switches into, on
/// reset and ALIVE (play-battle.md §16). The asking contract is the
/// screens': a session waits talking to a screen (the naming row
/// play-battle.md §32's boundary names) or on the battle's own question.
/// The lead's steps, shops, doors and the whole running story are
/// <see cref="FieldSession"/> (field.md §2, towns.md §3); a session drives
/// it and owns the mode it reports, the rebound state and the leave.
/// Determinism — none further: the session spends no dice, so a captured
/// event list replays it through <see cref="Resume(GameState,GameSessionData)"/>.</remarks>
public sealed class GameSession : IGameSession
{
    /// <summary>The suspended-battle flag the serializer sets on SAVE
    /// (sram.asm:236) and <c>LoadSave</c> tests (initstat.asm:123).</summary>
    private const int SuspendedBattleFlag = 0x58;

    /// <summary>The starting map's only entrance's facing (towns.md §13).</summary>
    private const int StartFacing = 3;

    /// <summary>The battle's working area (nBattleArea, battle.md §12): the
    /// values <c>mode_battle</c> seeds from the reset zeros (main.asm:245 —
    /// nNextMap's zero) and the battle's events then edit.</summary>
    private static readonly FieldArea BattleWorkingArea = new(0, 0, 64, 64, 0, 0, 0, 0, false);

    private readonly GameSessionData _data;

    // The state the events describe: the field session's state while
    // exploring, rebound through BattleBridge.Leave at the leave.
    private GameState _state;

    // MODE.ASM's branch (field.asm:170,171 / field.asm:168).
    private GameMode _mode;

    // The field exploration while one runs.
    private FieldSession? _field;

    // The new game's screens until they finish.
    private ServiceRun? _run;

    // The running battle.
    private BattleSession? _battle;

    // The last map the actors were read for.
    private int? _lastEntryMap;

    private GameSession(GameState state, GameSessionData data, GameMode mode)
    {
        _state = state;
        _data = data;
        _mode = mode;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// <paramref name="saveSlot"/> is not a port knob: it is the slot VARIABLE
    /// strategy/main.asm:214 picks — slot 0 (the autosave) on a clear save, 1
    /// (the cleared slot) on a cleared one. The port's reset JIT (port divergence, dev-time
    /// reset-jit) writes the autosave, the default.
    /// </remarks>
    public static GameSession Begin(GameState newGame, GameSessionData data, int saveSlot = 0)
    {
        ArgumentNullException.ThrowIfNull(newGame);
        ArgumentNullException.ThrowIfNull(data);
        // The slot is 0 or 1 only.
        ArgumentOutOfRangeException.ThrowIfNegative(saveSlot);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(saveSlot, 2);

        // While the screens run, the session works on the clone, not on the newGame argument.
        var session = new GameSession(GameStateCopy.Clone(newGame), data, GameMode.Asking)
        {
            SaveSlot = saveSlot,
        };
        session._run = new ServiceRun(NewGame.WitchNewGameScreens(data.Battle.Battle), session._state);
        var begun = new List<GameEvent>(session._run.Start());
        // When the screens finish without asking anything, CommitRun enters the field at once.
        // Events is assigned afterwards, so the list also holds the field's opening events.
        session.CommitRun(begun);
        session.Events = begun;
        return session;
    }

    /// <inheritdoc/>
    public static GameSession Continue(SaveDocument save, GameSessionData data, GameState? current = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(data);

        // Without a current state the save's state is taken whole. With one, SaveGame.Load builds
        // the result against it.
        GameState state = current is null
            ? GameStateCopy.Clone(save.State)    // SaveGame.Load's restore, minus the deferred pair
            : SaveGame.Load(save, current);
        // CONT. is the title's strand, not the cross-map one (port divergence,
        // savepoint-entries-deferred (ca2b)); the memory is a
        // per-invocation cache the reference zeroed at reset
        // (strategy/main.asm:432).
        state.Marathon = null;

        var session = new GameSession(state, data, GameMode.Field) { SaveSlot = save.Slot };
        var events = new List<GameEvent>();

        // A suspended save skips the savepoint entirely. It goes straight back to battle mode on a
        // fresh working area, and the suspended flag is cleared in the session's state, so a Save
        // made from here writes it clear unless the battle is suspended again.
        if (SaveGame.IsSuspendedBattle(state))
        {
            // The prestart battle, straight back (initstat.asm:122-127: the
            // suspended save's next mode is the battle), with the suspended
            // flag cleared as the serializer's arm does (sram.asm:236).
            GameFlags.Clear(state.Saved, SuspendedBattleFlag);
            state.Field = new FieldState { Area = BattleWorkingArea };
            // The options are built only after Field was replaced, because BattleOptions reads the
            // state it is given.
            session._battle = BattleSession.Resume(state.Saved, data.Battle, session.BattleOptions(state));
            session._mode = GameMode.Battle;
            session.Events = events;
            return session;
        }

        // A field save: CONT. resumes on the map's savepoint (play-battle.md §5.3 second
        // half) — nLocationX/Y/Facing, nCameoHeroX0/Y0, the raft and the map,
        // in <c>GetSavepointForMap</c>'s writes (egressinit.asm:144). The
        // savepoint table is engine input the battle exit tables supply,
        // so the savepoint pair is answered here, before the field's exit
        // requirement.
        if (data.Battle.Exits is not { } exits)
            throw new NotSupportedException(
                "CONT. with a field save takes the map's savepoint "
                + "(GetSavepointForMap, egressinit.asm:11), which reads the "
                + "battle exit tables (BattleExitData) the session data was built without");

        (MapPlacement savepoint, RaftPlacement? raft) = Savepoints.GetSavepointForMap(state.Saved, exits, state.Saved.Map & byte.MaxValue);
        if (raft is { } r)
            state.Raft = r;                     // the same continuation the fight return makes

        // CONT. is the de-dup's full reset (port divergence, map-effect-and-trace-tables):
        // the success path ends in the same EgressCleanup tail the in-game
        // hop runs (egressinit.asm:88).
        state.Field = null;                     // ... and every one is rebuilt fresh
        // The field enters the map SwitchMap returns, which need not be savepoint.Map.
        int entryMap = MapEntry.SwitchMap(state.Saved, savepoint.Map, data.Field.Maps.Globals);
        session._field = FieldSession.Explore(
            state, data.Field, entryMap, savepoint.X, savepoint.Y, savepoint.Facing);
        events.AddRange(session._field.Events);     // the resume message (§13)
        session.Drive(session._field, events);
        session.Events = events;
        return session;
    }

    /// <inheritdoc/>
    public static GameSession Resume(GameState state, GameSessionData data) => Resume(state, data, actors: null);

    /// <summary>Restore a session the serializer wrote (<see cref="SaveGame"/>'s
    /// own), so the script-state numbers the interpreter steps against are the
    /// reference's (play-battle.md §20.2), and whose field runs on the persistent
    /// actor memory the caller kept — the steady-state Game's resume
    /// (<see cref="FieldActors.Save"/>; port divergence, spawn-kill-persistence).
    /// <paramref name="actors"/>' map must be the state's: a loader tracking its own
    /// table is what this seam serves.</summary>
    public static GameSession Resume(GameState state, GameSessionData data, FieldActors? actors)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        // The actors must belong to the map the state stands on, or a loader would resume another
        // map's memory.
        if (actors is not null && actors.Map != state.Saved.Map)
            throw new ArgumentException(
                $"the entity table is map {actors.Map}'s and the state stands on map {state.Saved.Map}", nameof(actors));

        var session = new GameSession(GameStateCopy.Clone(state), data, GameMode.Field);
        session._field = FieldSession.Resume(state, data.Field);
        session._state = session._field.State;
        // A load is a fresh read, but the entity rows are the caller's (the engine's own) memory.
        session.Actors = actors;
        return session;
    }

    /// <inheritdoc/>
    public GameState State => _state;

    /// <inheritdoc/>
    public IReadOnlyList<GameEvent> Events { get; private set; } = [];

    /// <inheritdoc/>
    /// <remarks>
    /// The restore's anchor during a question — start-new-game.md's
    /// MarkGameStateSnapshot (startnewgame.asm:7), which the battle side
    /// and a screen's own restore probes already echo; the serializer
    /// omits undisplayed placements, so the serialized state would lose
    /// them. The screens' under-snapshot placements
    /// (<see cref="ServiceRun.Waiting"/>) and the field's pending story
    /// placement (<see cref="FieldSession.Waiting"/>) are different
    /// things and are not this.
    /// </remarks>
    public GameState? Waiting => _mode is GameMode.Asking && _run is null or { Finished: true }
        ? _field?.Waiting
        : null;

    /// <inheritdoc/>
    public GameMode Mode => _mode;

    /// <inheritdoc/>
    public Question? Pending => _run is null or { Finished: true } ? _field?.Pending : _run.Pending;

    /// <summary>The host's seam into a running battle.</summary>
    public BattleSession? Battle => _battle;

    /// <summary>The field exploration while one runs.</summary>
    public FieldSession? Field => _field;

    /// <inheritdoc/>
    public int SaveSlot { get; private init; }

    // The entity-actor read, served through the session's arena rows
    // (FieldActors), and the loaded map the memory belongs to.

    /// <summary>The map's persistent entity memory, once declared — the field's
    /// ordinary caller's to keep (<see cref="FieldActors.Save"/>), restored
    /// through <see cref="Resume(GameState,GameSessionData,FieldActors)"/>.</summary>
    public FieldActors? Actors { get; private set; }

    /// <inheritdoc/>
    public IReadOnlyList<GameEvent> Answer(Answer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        if (_mode is not GameMode.Asking)
            throw new InvalidOperationException($"no question is waiting (mode {_mode})");

        var events = new List<GameEvent>();
        // An unfinished screen run takes the answer ahead of any field question.
        if (_run is { Finished: false } run)
        {
            events.AddRange(run.Answer(answer));
            _state = run.State;
            // The answer may finish the screens. CommitRun then moves the session into the field
            // within this same call.
            CommitRun(events);
        }
        else if (_field is { Phase: FieldPhase.Asking } field)
        {
            events.AddRange(field.Answer(answer));
            Drive(field, events);
        }
        else
        {
            throw new InvalidOperationException($"no question is waiting (mode {_mode})");
        }

        Events = events;
        return events;
    }

    /// <inheritdoc/>
    public IReadOnlyList<GameEvent> EndBattle()
    {
        if (_mode is not GameMode.Battle || _battle is null)
            throw new InvalidOperationException($"no battle is running (mode {_mode})");
        // Only a finished battle with an exit can be ended. Until then the session stays in battle
        // mode.
        if (_battle.Phase is not BattlePhase.Finished)
            throw new InvalidOperationException($"the battle is still being played (phase {_battle.Phase})");
        BattleExit exit = _battle.Exit
            ?? throw new InvalidOperationException("the battle has finished without an exit");

        // The world back: the party's leftover resources and post-battle
        // placements (revert-party.md §3), then the hand-offs the exit
        // carries — the customer leave's raft reset (EncountOverUpdate,
        // battlecustomers.asm inside platform.asm's prep;
        // <see cref="BattleExit.RaftReset"/>; play-battle.md ∴customer-leave-wiring).
        GameState next = BattleBridge.Leave(_state, _battle.State, exit.Placement).Game;
        // A raft reset carried by the exit overrides whatever the leave wrote to the raft.
        if (exit.RaftReset is { } reset)
            next.Raft = reset;

        // The engine's honest order: PLATFORM.ASM runs the spell effects,
        // the egress checks and the prep (MapCauseStatusEffect, the
        // egress decisions, EncountOverUpdate, battlecustomers.asm)
        // BEFORE the post-battle script, and EGRESSINIT's story decider
        // runs after all of that (battleplatform.asm:790-1017). The
        // script reads the flags those effects just set. Only while the
        // script is DUE, and BEFORE the join attach: AfterBattleQuery
        // answers on the field actors — the fused ally in particular,
        // the battle's leader, not the mover.
        var log = new List<GameEvent>();
        // The script runs only on a win whose script has not run, and before the placement is read
        // and the field is rebuilt. It reads the flags Leave just wrote, and anything it leaves in
        // next, a pending warp included, has to be there before Explore.
        if (exit.Outcome is BattleOutcome.Victory && exit.AfterBattleScript is AfterBattleScript.NotRun)
            RunAfterBattleScript(next, exit.Battle, log);

        // The egress's event map (egresseventstartup.asm:95-96, the
        // post-battle sequence) — see the derivation in
        // BattleBridge.Leave's doc: here, the actual read that resumes
        // the event choreography. EGRESS.ASM's own mapevent spill is the
        // same pair, over the current location
        // (mapdoorandling.asm:96-104).
        var placement = exit.Placement;
        // A warp event left pending by the leave or by the after-battle script overrides the exit
        // placement field by field. A negative field keeps the exit's own value: with an exit at
        // map 4 (10, 12) and a warp of map -1, X 5, Y -1, the field resumes at map 4 (5, 12).
        MapEvent? mapEvent = next.Field?.PendingEvent;
        if (mapEvent is { Kind: MapEventKind.Warp })
            placement = new MapPlacement(
                mapEvent.Map >= 0 ? mapEvent.Map : placement.Map,
                mapEvent.X >= 0 ? mapEvent.X : placement.X,
                mapEvent.Y >= 0 ? mapEvent.Y : placement.Y,
                mapEvent.Facing >= 0 ? mapEvent.Facing : placement.Facing);

        // BattleEnded is inserted at the head so that a host sees the end before the script's
        // messages. It carries the placement after the warp override, not the raw exit.
        log.Insert(0, new BattleEnded(exit with { Placement = placement }));
        // The battle is dropped before Drive, because Drive may start the next battle and set a
        // new one.
        _battle = null;

        int entryMap = MapEntry.SwitchMap(next.Saved, placement.Map, _data.Field.Maps.Globals);
        var field = FieldSession.Explore(next, _data.Field, entryMap, placement.X, placement.Y, placement.Facing);
        log.AddRange(field.Events);                    // the leave hand-offs log
        Drive(field, log);

        Events = log;
        return log;
    }

    /// <inheritdoc/>
    public GameState SuspendBattle()
    {
        if (_mode is not GameMode.Battle || _battle is null)
            throw new InvalidOperationException($"no battle is running (mode {_mode})");

        // GotoResetMode (INITSTAT.ASM:283) to its game-over exit
        // (ContinueInGameOverMode, force.asm:46-77): the post-battle
        // writes that run in a SURVIVED battle do NOT happen here
        // (migration-plan.md §3 Asked 3): the mode the suspension runs in
        // is spec-owned — battle-game-over.md §3, banked — and the
        // captured state is the playable battle's mid-state, exactly
        // what the serializer sees. The flag is set here, where the
        // reference sets it (SaveGame, SRAM.ASM:195), so the serializer's
        // clear arm (GameFlags.FlagClear(88), SRAM.ASM:339) finds it at
        // the next game's start (InitRedata, INITSTAT.ASM:123).
        GameState next = GameStateCopy.Clone(_state);
        // The battle's own state becomes the saved half, and the suspended flag is set on it, the
        // same flag Continue tests and clears on the battle path.
        next.Saved = BattleStateCopy.Clone(_battle.State);
        next.SuspendedBattleSeconds = 0;               // SaveSuspendedBattleTime (RESET.ASM:575)
        GameFlags.Set(next.Saved, SuspendedBattleFlag);

        _battle = null;
        _field = null;
        _state = next;
        // Finished ends the session. Answer, EndBattle, SuspendBattle and every field command
        // throw from now on, and only Save still works, capturing the state built here.
        _mode = GameMode.Finished;
        // The caller receives its own copy, so edits to it do not reach _state.
        return GameStateCopy.Clone(next);
    }

    /// <inheritdoc/>
    public SaveDocument Save(int slot, bool gameCompleted = false) =>
        SaveGame.Capture(_state, slot, gameCompleted);

    /// <inheritdoc/>
    public IReadOnlyList<GameEvent> Step(FieldDirection direction) => FieldCall(field => field.Step(direction));

    /// <inheritdoc/>
    public IReadOnlyList<GameEvent> Face(FieldDirection direction) => FieldCall(field => field.Face(direction));

    /// <inheritdoc/>
    public IReadOnlyList<GameEvent> Interact() => FieldCall(field => field.Interact());

    /// <inheritdoc/>
    public IReadOnlyList<GameEvent> OpenMenu() => FieldCall(field => field.OpenMenu());

    /// <inheritdoc/>
    /// <remarks>
    /// MessageSpeed's static write (LoadMessageSpeed, textengine.asm:466,
    /// world-flags.md §B.2's SETTING row). The options screen's own VBlank
    /// write is gameplay-inert, so the game half stands alone.
    /// </remarks>
    public IReadOnlyList<GameEvent> SetMessageSpeed(int speed)
    {
        // The speed is kept to 0 through 3. Out of range, nothing is written and no event is
        // raised.
        if (speed is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(speed), speed,
                "MESSAGE_SPEED holds 0 to 3 (sf2const.asm:741)");
        _state.MessageSpeed = speed;
        var events = new List<GameEvent> { new MessageSpeedChanged(speed) };
        Events = events;
        return events;
    }

    /// <inheritdoc/>
    public void SetNoBattleMessages(bool noMessages)
    {
        _state.NoBattleMessages = noMessages;
        // The dialog-state change is not an event (the
        // before/after SM5_CTA.ASM:83 edit this seam enacts): clear the
        // surface's polled lists rather than echoing them.
        Events = [];
    }

    // A finished service run commits its state (a defeat and the loaded
    // system saves travel as state, never as field actions) and arrives
    // at the opening: every mode starts at explore mode (field.asm:170),
    // which routes the origin's placement to the field.

    private void CommitRun(List<GameEvent> events)
    {
        if (_run is not { } run)
            return;

        // An unfinished run keeps the session asking, and its question is Pending.
        if (!run.Finished)
        {
            _mode = GameMode.Asking;
            return;
        }

        _run = null;
        GameState next = GameStateCopy.Clone(_state);
        MapPlacement start = NewGame.StartPlacement;
        // The start is reached as a pending warp. A start placement without a facing takes
        // StartFacing.
        next.Field = new FieldState
        {
            PendingEvent = new MapEvent(
                MapEventKind.Warp, start.Map, start.X, start.Y, start.Facing ?? StartFacing,
                Scroll: false, Reload: false),
        };
        var field = FieldSession.Enter(next, _data.Field);
        events.AddRange(field.Events);
        Drive(field, events);
    }

    // The field commands take the forwards against an exploring session.

    private IReadOnlyList<GameEvent> FieldCall(Func<FieldSession, IReadOnlyList<GameEvent>> call)
    {
        // Battle and Finished fail on the first test. Asking fails on the second, because the
        // field is only driven once its question is answered.
        if (_mode is not (GameMode.Field or GameMode.Asking))
            throw new InvalidOperationException($"the field is not being explored (mode {_mode})");
        if (_mode is GameMode.Asking)
            throw new InvalidOperationException("a question is waiting: answer it with Answer before the next call");
        FieldSession field = _field
            ?? throw new InvalidOperationException("no field session is running");

        // MODE.ASM's branch into explore mode (field.asm:168-171) keys on
        // the LOADED MAP (mode_explore reads nMapNumber, field.asm:26) —
        // only the map change reloads the entity table.
        int mapNow = field.State.Saved.Map;
        // The first field command records the map it stands on. After a Resume, Actors is set
        // while _lastEntryMap is still null.
        _lastEntryMap ??= mapNow;
        // The ambient step comes first (it is RunMapEvents, before
        // the field spells queue and their master's first frame, and the
        // map event — the rows' own placements appear before the
        // declared scripts run).
        TakeAmbientRows(field.State);
        var events = new List<GameEvent>(call(field));
        Drive(field, events);
        Events = events;
        return events;
    }


    // Drives an exploring field: a pending leave runs its handler
    // (GoToLocInfo) and the mode rebinds; an ask or an exploring field
    // simply becomes the session's.

    private void Drive(FieldSession field, List<GameEvent> events)
    {
        // DriveField has to run before TrackActors: it rebinds _state to the field that was
        // finally reached, and TrackActors compares declarations against _state.Saved.Map. In the
        // other order the map test would read the state from before the warp.
        DriveField(field, events);
        TrackActors(events);
    }

    /// <summary>Read each loaded map's entity table (field.asm:168-171),
    /// whenever the actors follow this session — one declaration brought
    /// in by the caller's reader. A table that declared NO start scene on
    /// the map the actors were last read for keeps the memory it has, so
    /// riser memory survives (mapscripts.md §5.1's MapSpecific case,
    /// invoked once per new map at mode_explore).</summary>
    private void TrackActors(IEnumerable<GameEvent> events)
    {
        if (_data.Actors is not { } loadActors)
            return;
        foreach (MapEntitiesDeclared declared in events.OfType<MapEntitiesDeclared>())
        {
            // A table that declared NO start scene, on the map the actors
            // were last read for, keeps the engine's ambient state
            // (mapscripts.md §5.1's MapSpecific case).
            if (declared.Rows.All(r => r.Start is null)
                && _lastEntryMap == _state.Saved.Map)
                continue;
            _lastEntryMap = _state.Saved.Map;
            // The reader runs once per declaration, so when one call declares several tables the
            // last one wins.
            Actors = loadActors(_state, declared);
        }
    }


    // The ambient step: the generator rows spawn in place and movers
    // reload their declared cells (movement.md §15).

    private void TakeAmbientRows(GameState state)
    {
        FieldActors? actors = Actors;
        FieldState? field = state.Field;
        // Memory read for another map is never applied to this one.
        if (actors is null || field is null || actors.Map != state.Saved.Map)
            return;
        // Only the first 49 slots are visited, and fewer when the entity array is shorter.
        const int arena = 49;
        for (int id = 0; id < arena && id < field.Entities.Length; id++)
        {
            // Absent rows and rows that do not move on their own are left as they are.
            if (!field.Entities[id].Present || !actors.MovesOnItsOwn(id)) continue;
            field.Entities[id] = actors.AmbientRow(id, field.Entities[id]);
        }
    }

    private void DriveField(FieldSession field, List<GameEvent> events)
    {
        // Warps chain: each Enter may leave again at once, so the loop runs until the field asks,
        // explores or starts a battle. When a leave has both a warp and a battle set, the warp
        // case matches first.
        while (true)
        {
            switch (field.Phase)
            {
                case FieldPhase.Asking:
                    _field = field;
                    _state = field.State;
                    _mode = GameMode.Asking;
                    return;

                case FieldPhase.Exploring:
                    // The engine's HOG-settle step: a follower whose
                    // detour walk parked short leaves at once
                    // (FindAndMoveGlobalMover's per-tick first call's
                    // speed 3, movement.asm:68-88/603).
                    field.SettleIdle();
                    _field = field;
                    _state = field.State;
                    _mode = GameMode.Field;
                    return;

                case FieldPhase.Leaving when field.Warp is { } warp:
                    {
                        // The warp is carried on a copy, and the field state the leaving field had
                        // is kept with only its PendingEvent replaced. When there is none, a new
                        // FieldState holds just the warp.
                        GameState carry = GameStateCopy.Clone(field.State);
                        (carry.Field ??= new FieldState()).PendingEvent = warp;
                        field = FieldSession.Enter(carry, _data.Field);
                        events.AddRange(field.Events);
                        continue;
                    }

                case FieldPhase.Leaving when field.Battle is { } trigger:
                    // StartBattle sets the Battle mode and drops the field itself, so the loop
                    // ends here without rebinding _field.
                    StartBattle(field.State, trigger, events);
                    return;

                case FieldPhase.Leaving:
                    throw new NotSupportedException(
                        "the field was left without a warp or a battle: FieldSession.Leaving has neither Battle nor Warp set");

                default:
                    throw new NotSupportedException(
                        $"the field is in the phase {field.Phase}, which the game session does not drive");
            }
        }
    }

    // A battle trigger that is not on its map: InitStartNewBattle's board
    // (battlestart.asm:137) after the opening script (InitMapScript,
    // scripttask.asm), with the torch-area copy #10's values
    // (egressinit.asm:102-118; path-open-over-nondewy.md §18).

    private void StartBattle(GameState state, BattleTrigger trigger, List<GameEvent> events)
    {
        var scripted = new List<ScriptEvent>();
        // Field-started battles play their before-battle script here, and the battle's start
        // cutscene is left to the session, whose options play it (BattleOptions).
        GameState next = BattleStart.FromGame(
            GameStateCopy.Clone(state), trigger.Battle, _data.Battle, _data.Scripts, skipBeforeBattleScript: false, scripted,
            deferBattleStartCutscene: true);
        // A MapScriptPlayed is added only when the script produced anything, and its message lines
        // follow it.
        if (scripted.Count > 0)
            events.Add(new MapScriptPlayed(scripted, trigger.Battle));            // the opening script's names
        events.AddRange(ToGameEvents(scripted));
        _battle = new BattleSession(next.Saved, _data.Battle, BattleOptions(next));
        _state = next;
        _field = null;
        _mode = GameMode.Battle;
        // BattleStarted comes last, after the opening script's messages.
        events.Add(new BattleStarted(trigger.Battle));
    }

    // The after-battle script (EgressBattleScript's call, port divergence, banked until probed): through the seam
    // inside the fields, then back — the script's windows ride the events,
    // its field commands are the map script's own (port divergence, banked until probed).

    private void RunAfterBattleScript(GameState next, int battle, List<GameEvent> events)
    {
        BattleScriptsData scripts = _data.Scripts
            ?? throw new NotSupportedException(
                $"battle {battle}: its after-battle script is due (flag " +
                $"{BattleScripts.CompletedFlagOf(battle)} clear) and the session data " +
                $"has no story battle scripts (BattleScriptsData, rpt_AfterBattleCutscenes)");
        BattleExitData exits = _data.Battle.Exits
            ?? throw new NotSupportedException(
                $"battle {battle}: its after-battle script joins the ally table_AfterBattleJoins " +
                $"names, and the session data has no battle exit tables");

        // On DUE only: the engine recalculates every time
        // (bAfterBattleScriptCompleted), which the wins that owe a script
        // always pass through.
        GameFlags.Clear(next.Saved, BattleScripts.CompletedFlagOf(battle));
        AfterBattleResult result = BattleScripts.AfterBattle(next, battle, scripts, exits);
        GameFlags.Set(next.Saved, BattleScripts.CompletedFlagOf(battle));
        if (result.Events.Count > 0)
            events.Add(new MapScriptPlayed(result.Events, BeforeBattleOf: null));
        events.AddRange(ToGameEvents(result.Events));
    }

    // The battle options the field invokes demand ride the session's
    // egress routing as a parameter: the field loaders' status effect
    // (mapload.asm:189), always.

    private BattleSessionOptions BattleOptions(GameState state) =>
        GameBattleOptions.WithEgress(_data.BattleOptions, state, true);

    // MapScriptEvents' dialogue run as the game event the string layer
    // resolves — plain lines and window opens (choices.asm:123); a
    // portrait of 255 is no portrait. Edits are not game events
    // (per-round replacement through the choice screens' next differing
    // step; text-surface.md §10.1).

    private static IReadOnlyList<GameEvent> ToGameEvents(IReadOnlyList<ScriptEvent> scriptEvents)
    {
        var events = new List<GameEvent>();
        foreach (ScriptEvent scripted in scriptEvents)
        {
            switch (scripted)
            {
                case DialogueShown line:
                    // A missing name list becomes empty, and portrait 255 becomes no portrait.
                    // Script events other than these two kinds are dropped.
                    events.Add(new MessageShown(line.Line, line.Names ?? [], line.Number,
                        line.Portrait != 255 ? line.Portrait : (int?)null));
                    break;
                case DialogueShownOpen open:
                    events.Add(new MessageShown(open.Line, open.Names ?? [], open.Number,
                        open.Portrait != 255 ? open.Portrait : (int?)null));
                    break;
            }
        }

        return events;
    }

}
