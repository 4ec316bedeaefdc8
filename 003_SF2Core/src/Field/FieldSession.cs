using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Battles;
using SF2.Core.Field.Events;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Game.Caravan;
using SF2.Core.Script;
using SF2.Core.Sound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SF2.Core.Field;

/// <summary>
/// An exploration session: one map entered on foot, stepped across until
/// the player warps out of it or a battle is triggered.
///
/// The session holds a copy of the state it is handed and returns the mutated copy
/// through <see cref="State"/>. The map data (<see cref="FieldData"/>) is read-only and
/// shared. Phase machine: <see cref="FieldPhase"/>; <see cref="Waiting"/> exposes the
/// private copy owned by a pending question.
///
/// Battles are not driven here: encounters come out of the session as
/// <see cref="BattleTrigger"/>s for the battle layer to drive (task F-32).
/// </summary>
public sealed class FieldSession
{

    #region Entry setup constants
    private const int MapEntryFlag = 80;
    private const int StepCounterEntryCost = 20000;
    private const int PlayerEntity = 0;          // the player's permanent slot
    private const int CaravanEntity = 1;         // ENTITY_CARAVAN, the caravan's pawn
    private const int MapSpriteCaravan = 62;     // SPRITE_CARAVAN
    private const int CaravanFollowerNumber = 30;
    private const int FacingDown = 3;            // FACING_DOWN
    private const int MapOverworldPacalonDrought = 71;
    private const int MapOverworldPacalon = 78;
    private const int BattleRestoresPacalon = 30;
    private const int NpcIndexDifference = 96;
    private const int AllyEntityEntries = 32;
    private const int FacingMask = 3;
    private const int NotProvided = 255;
    #endregion

    private readonly FieldData _data;
    private GameState _state;
    private FieldPhase _phase;
    private Question? _pending;
    private ServiceRun? _run;
    private ExitRecord? _exit;
    private MapEvent? _warp;
    private BattleTrigger? _battle;

    /// <summary>
    /// These are the events of the latest Begin or Answer call and are replaced on each one.
    /// </summary>
    public IReadOnlyList<GameEvent> Events { get; private set; } = Array.Empty<GameEvent>();

    private FieldSession(FieldData data, GameState state)
    {
        _data = data;
        _state = state;
        _phase = FieldPhase.Exploring;
    }
    public static FieldSession Enter(GameState state, FieldData data)
        => Start(state, data, (session, context, exit) => session.MainLoopEntry(context, exit));

    /// <summary>
    /// Picks up a field at a wait (between a warp's settlement and the next call, or between
    /// battles) with no new entry: the field's state is the resumption point.
    /// </summary>
    public static FieldSession Resume(GameState state, FieldData data)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        var session = new FieldSession(data, GameStateCopy.Clone(state));
        // Resume runs nothing: the phase is Exploring and Events stays empty until the next call.
        session._state.Field ??= new FieldState();
        return session;
    }
    public static FieldSession Explore(GameState state, FieldData data,
        int? map = null, int? x = null, int? y = null, int? facing = null)
        => Start(state, data, (session, context, exit) => session.ExplorationEntry(context, exit, map, x, y, facing));
    private static FieldSession Start(GameState state, FieldData data,
        Action<FieldSession, ServiceContext, ExitRecord> entry)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        var session = new FieldSession(data, GameStateCopy.Clone(state));
        // A state without a field gets an empty one, so FieldOf does not throw on the first call.
        session._state.Field ??= new FieldState();
        session.Begin(
            (context, exit) => entry(session, context, exit));
        return session;
    }
    /// <summary>The session's state — includes the field (F-34). Never a pending question's private copy.</summary>
    public GameState State => _state;

    /// <summary>The private state copy carried by a pending question; null outside that phase (F-35).</summary>
    public GameState? Waiting => _phase == FieldPhase.Asking ? _run?.State : null;

    /// <summary>Current session phase (F-34).</summary>
    public FieldPhase Phase => _phase;

    /// <summary>The pending question, or null outside the Asking phase (F-35).</summary>
    public Question? Pending => _pending;

    /// <summary>The warp recorded at the Leaving phase — the caller constructs the new session; null outside Leaving (F-36).</summary>
    public MapEvent? Warp => _warp;

    /// <summary>The battle trigger recorded at the Leaving phase — for the battle driver (task F-32); null outside Leaving (F-36).</summary>
    public BattleTrigger? Battle => _battle;
    public IReadOnlyList<GameEvent> Step(FieldDirection direction)
        => Begin(
            (context, exit) => StepEntry(context, exit, direction));
    /// <summary>
    /// Facing has no separate path: it behaves exactly like a step in that direction.
    /// </summary>
    public IReadOnlyList<GameEvent> Face(FieldDirection direction) => Step(direction);
    public IReadOnlyList<GameEvent> Interact()
        => Begin(
            (context, exit) => ActionEntry(context, exit, FieldButton.C));
    public IReadOnlyList<GameEvent> OpenMenu()
        => Begin(
            (context, exit) => ActionEntry(context, exit, FieldButton.A));
    public IReadOnlyList<GameEvent> Answer(Answer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        // _run and _exit are non-null only while a question is pending, because Settle clears them
        // as soon as a run finishes without one.
        if (_run is not { } run || _exit is not { } exit) throw new InvalidOperationException(
            _phase == FieldPhase.Leaving ? "the field has been left" : "nothing is waiting for an answer");
        // The answer resumes the same run and exit record, so a warp or battle reached after the
        // answer is still settled here.
        var emitted = run.Answer(answer);
        Events = emitted;
        Settle(exit);
        return emitted;
    }
    private IReadOnlyList<GameEvent> Begin(Action<ExitRecord> body)
        => Begin((_, e) => body(e));
    private IReadOnlyList<GameEvent> Begin(Action<ServiceContext, ExitRecord> body)
    {
        if (_phase == FieldPhase.Asking)
            throw new InvalidOperationException("a question is waiting: answer it with Answer before the next call");
        if (_phase == FieldPhase.Leaving)
            throw new InvalidOperationException("the field has been left: the game session makes the next field session");
        // Each call gets a fresh exit record, so a warp or battle recorded by an earlier call
        // cannot resurface.
        var exit = new ExitRecord();
        var run = new ServiceRun(context => body(context, exit), _state);
        _run = run;
        _exit = exit;
        var emitted = run.Start();
        Events = emitted;
        Settle(exit);
        return emitted;
    }
    private void Settle(ExitRecord exit)
    {
        if (_run is not { } run) return;
        if (run.Pending is { } question)
        {
            // Asking: the private state copy is retained for Waiting.
            _pending = question;
            _phase = FieldPhase.Asking;
            return;
        }
        // The run's state becomes the session's state only once the run has finished. While a
        // question is pending, State stays the pre-call copy, and the run's copy is reachable only
        // through Waiting.
        _state = run.State;
        _run = null;
        _exit = null;
        _pending = null;
        _warp = exit.Warp;
        _battle = exit.Battle;
        // Either a warp or a battle ends the session. After that, Begin refuses every further
        // call.
        _phase = _warp is not null || _battle is not null ? FieldPhase.Leaving : FieldPhase.Exploring;
    }

    /// <summary>
    /// The main loop's entry: a pending warp (or none) is resolved into a battle on the
    /// destination's coordinates or an entry onto the map.
    /// </summary>
    private void MainLoopEntry(ServiceContext context, ExitRecord exit)
    {
        var field = FieldOf(context.State);
        var queued = field.PendingEvent;
        // Only a warp returns to the main loop.
        if (queued is not null && queued.Kind is not MapEventKind.Warp)
            throw new NotSupportedException(
                $"MainLoop was entered with a pending {queued.Kind} event: only a warp returns to the main loop " +
                $"(explorationfunctions_2.asm:211-227, :235-266)");
        if (queued is { Scroll: true })
            throw new NotSupportedException(
                "MainLoop was entered with a pending scroll warp (MAP_EVENT_PARAM_1 nonzero): the handler runs the " +
                "edge transition and stays in the exploration loop (explorationfunctions_2.asm:267-302), so no " +
                "main-loop entry has one");
        // The battle test needs the coordinate table; refuse up front rather than test no table.
        if (_data.Battle.MapCoordinates.IsDefault)
            throw new NotSupportedException(
                "the map entry's battle test scans table_BattleMapCoordinates, which the field data was built " +
                "without (BattleSessionData.MapCoordinates)");
        // An absent or negative map is passed as 255, leaving the choice of map to SwitchMap.
        int switchTarget = queued?.Map is { } queuedMap && queuedMap >= 0 ? queuedMap : NotProvided;
        int newMap = MapEntry.SwitchMap(context.State.Saved, switchTarget, _data.Maps.Globals);
        var (x, y, facing) = WarpDestination(field, queued);
        MakeEntityIdle(context);
        // The pending warp is cleared before the battle test, so a battle exit never carries the
        // warp along.
        field.PendingEvent = null;
        // A battle on the destination cell wins over entering the map, and no entry setup runs in
        // that case.
        if (MapEntry.CheckBattle(context.State.Saved, newMap, x, y, _data.Battle.MapCoordinates) is { } entered)
        {
            exit.Battle = new BattleTrigger(entered.Battle, entered.Map,
                new BattleArea(entered.X, entered.Y, entered.Width, entered.Height));
        }
        else if (queued is { Reload: true })
            throw new NotSupportedException(
                $"map {newMap}: the random battle's reload (MAP_EVENT_RELOADMAP) found no battle and lands on the " +
                $"field, where it writes the stale MAP_EVENT_PARAM_5 byte into the player's facing " +
                $"(explorationfunctions_2.asm:264, :124-131); the field keeps the event typed and not its raw bytes, " +
                $"so the ROM's facing cannot be reproduced");
        else
            ExplorationEntry(context, exit,
                newMap != NotProvided ? newMap : (int?)null, x, y, facing);
    }
    private (int x, int y, int facing) WarpDestination(FieldState field, MapEvent? warp)
    {
        var player = field.Entities[PlayerEntity];
        // The player is needed only to fill in a coordinate that the warp leaves out or gives as
        // negative.
        if ((warp is not { } w || w.X < 0 || w.Y < 0) && player is not { Present: true })
            throw new NotSupportedException(
                "the warp names no cell and the field has no player to keep it from: entity 0 is not on the map " +
                "(MainLoop from a new game or a save)");
        int x = warp?.X is { } wx && wx >= 0 ? wx : player!.X;
        int y = warp?.Y is { } wy && wy >= 0 ? wy : player!.Y;
        // 255 marks a warp that names no facing. The map-switch path rejects it as out of 0..7,
        // and the same-map path masks it.
        int facing = warp?.Facing is { } wf && wf >= 0 ? wf : NotProvided;
        return (x, y, facing);
    }
    private void ExplorationEntry(ServiceContext context, ExitRecord exit,
        int? map, int? x, int? y, int? facing)
    {
        var state = context.State;
        var field = FieldOf(state);
        field.PendingEvent = null;
        // The entry cost comes off as a 16-bit signed subtraction clamped at zero. For example,
        // 25000 becomes 5000 and 15000 becomes 0. A counter of 60000 also ends at 0, because 60000
        // − 20000 = 40000 wraps to −25536.
        state.StepCounter = StepCounterAfterEntry(state.StepCounter);
        BattleBridge.HealAtMapEntry(state, _data.Battle.Items);
        FieldScriptWorld world;
        int px, py;
        if (map is { } switching)
        {
            // The map-switch path: the new map first.
            state.Saved.Map = switching;
            // No battle is standing when a map loads.
            state.Saved.Battle = null;
            // The world is built after Saved.Map and Battle are written, so it reflects the new
            // map.
            world = _data.World(state);
            var player = field.Entities[PlayerEntity] is { Present: true } present ? present : null;
            if ((x is null || y is null) && player is null)
                throw new NotSupportedException(
                    "the map entry was handed no player cell and the field has none to keep: entity 0 is not on the map");
            int ff = facing ?? player?.Facing ?? throw new NotSupportedException(
                "the map entry was handed no facing and the field has none to keep: entity 0 is not on the map");
            if (ff < 0 || ff > 7)
                throw new NotSupportedException(
                    $"the warp names no facing (the ROM writes $FF into FACING, explorationfunctions_2.asm:264) " +
                    $"and InitializeMapEntities would declare the player with it: no vanilla warp leaves the " +
                    $"facing out, and $FF is no facing byte");
            // A handed cell wins. Otherwise the player's current cell is kept, and the facing has
            // already been checked to lie in 0..7.
            var declaration = ((IEntityListWorld)world).LoadMapSetupEntities(Cell(x, player?.X), Cell(y, player?.Y), ff);
            context.Emit(TableAtEntry(field, declaration, world));
            SettleDeclaredActscripts(field);
            MapEntry.ClearMapSetupTempFlags(state.Saved);
            GameFlags.Set(state.Saved, MapEntryFlag);
            // The player is read back after the declaration rather than reused, because the
            // declaration may have placed it.
            var landed = PlayerOf(field);
            world.LoadMap(switching, landed.X, landed.Y);
            px = landed.X;
            py = landed.Y;
        }
        else
        {
            // The same-map entry: the player is placed again and the map reloaded.
            PlaceMainEntity(context, x, y, facing);
            var placed = PlayerOf(field);
            MapEntities.DeclareRaftEntity(state, placed.X, placed.Y);
            context.Emit(TableAtEntry(field, null, null));
            SettleDeclaredActscripts(field);
            world = _data.World(state);
            world.ReloadMap(placed.X, placed.Y);
            px = placed.X;
            py = placed.Y;
        }
        // Only the events the init script emits after this mark decide the fade-in skip.
        int firstEvent = context.Events.Count;
        MapEventRunner.RunInitFunction(context, _data.Events(state));
        bool palInit = InitLeftPaletteAtBase(context.Events.Skip(firstEvent));
        if (palInit) context.Emit(new MapEntryFadeInSkipped());
        // Music is picked by the area under the player's entry cell on the now-current map.
        context.Emit(new MapMusicPlayed(BattleMusic.PlayMapMusic(
            MapMusic.MusicAt(_data.Maps.Sections(state.Saved.Map).Areas, px, py), false)));
        world.Yielded();
        world.SettleFollowers();
        Loop(context, exit);
    }

    /// <summary>Whether the map's init script left the palette at its base colours: the last fade or palette replacement decides.</summary>
    private static bool InitLeftPaletteAtBase(IEnumerable<GameEvent> emitted)
    {
        // The last fade or palette replacement wins. A script with neither leaves null, which
        // reads as false.
        bool? palInit = null;
        foreach (var e in emitted)
            if (e is MapScriptPlayed { Events: var events })
                foreach (var step in events)
                    switch (step)
                    {
                        // Only these fades count as returning to base colours. Any other fade
                        // resets the result to false.
                        case ScreenFaded { Fade: ScreenFade.InFromBlack or ScreenFade.SlowInFromBlack or ScreenFade.MapInFromWhite or ScreenFade.HalfInFromBlack or ScreenFade.InFromWhite }:
                            palInit = true; break;
                        case ScreenFaded:
                            palInit = false; break;
                        case MapPaletteReplaced { Palette: MapPalette.BaseFromCurrent }: palInit = true; break;
                        case MapPaletteReplaced: palInit = false; break;
                    }
        return palInit.GetValueOrDefault();
    }

    private static void SettleDeclaredActscripts(FieldState field)
    {
        foreach (int s in field.Roles.Followers)
        {
            // Only present entities in slots 0..48 that run a Follower actscript get the follower
            // collision. Any other role slot is skipped.
            if (s < 0 || s >= 49 || field.Entities[s] is not { Present: true } follower)
                continue;
            if (follower.Script.Kind != EntityActscriptKind.Follower)
                continue;
            field.Entities[s] = follower with { Collision = MapEntities.FollowerCollision };
        }
        // The raft gets its collision only when the raft role is slot 31 and that entity is
        // present.
        if (field.Roles.Raft == 31 && field.Entities[31] is { Present: true } raft)
            field.Entities[31] = raft with { Collision = new EntityCollision(false, true, false) };
    }

    private static MapEntitiesDeclared TableAtEntry(FieldState field, EntitiesDeclared? declared, FieldScriptWorld? world)
    {
        var byslot = declared?.Entities.ToDictionary(d => d.Slot) ?? new Dictionary<int, DeclaredEntity>();
        var entities = new DeclaredEntity[field.Entities.Length];
        for (int s = 0; s < entities.Length; s++)
        {
            var e = field.Entities[s];
            // A start from the declaration wins. Otherwise the world supplies one, and on the
            // same-map path, where no world is passed, the start stays null.
            ActPointer? start = byslot.TryGetValue(s, out var d) && d.Start is { } ds
                ? ds
                : world?.DeclaredStartOf(s);
            entities[s] = new DeclaredEntity(s, e, e.Script.Kind == EntityActscriptKind.Init, start);
        }
        // Roles come from the declaration when there is one, otherwise from the field's current
        // roles.
        return new MapEntitiesDeclared(entities, declared?.Roles ?? EntityRoles.Copy(field.Roles));
    }

    /// <summary>The step counter's entry cost, taken as a 16-bit signed subtraction and clamped at zero.</summary>
    private static int StepCounterAfterEntry(int counter)
        => (short)(counter - StepCounterEntryCost) is var after && after >= 0 ? after : 0;

    /// <summary>Places the player again on a same-map entry: cell, facing, ally 0's map sprite and any travel under way.</summary>
    private void PlaceMainEntity(ServiceContext context, int? x, int? y, int? facing)
    {
        var state = context.State;
        var field = FieldOf(state);
        var player = PlayerOf(field);
        var travel = player.Travel;
        // Travel coordinates are 384 units per cell, so a handed cell of 5 puts both the travel
        // origin and its destination at 1920. A missing coordinate keeps the travel's own values.
        var waiting = travel is null ? null : EntityTravel.Of(
            x.HasValue ? x.Value * 384 : travel.X,
            y.HasValue ? y.Value * 384 : travel.Y,
            x.HasValue ? x.Value * 384 : travel.DestX,
            y.HasValue ? y.Value * 384 : travel.DestY);
        var allyMapSprite = _data.Events(state).AllyMapSprite;
        if (allyMapSprite is null) throw new NotSupportedException(
            "the same-map entry asks for ally 0's map sprite (GetAllyMapsprite, explorationfunctions_2.asm:126-130) and the field data has no such table");
        // The facing mask keeps only the low two bits. For example, 7 becomes 3, and the 255 "no
        // facing" marker from WarpDestination also becomes 3 on this same-map path.
        field.Entities[PlayerEntity] = player with
        {
            X = x ?? player.X,
            Y = y ?? player.Y,
            Facing = (facing ?? player.Facing) & FacingMask,
            Sprite = allyMapSprite(PlayerEntity),
            Travel = waiting,
        };
    }

    /// <summary>Runs the pending map events until none is left or one leaves the field.</summary>
    private void Loop(ServiceContext context, ExitRecord exit)
    {
        var field = FieldOf(context.State);
        while (true)
        {
            if (field.PendingEvent is not { } pending) break;
            // Only a plain warp ends the loop early. Scroll warps, zone events and boarding the
            // caravan all continue it.
            if (!ProcessMapEvent(context, exit, pending)) return;
        }
    }

    /// <summary>Free the player's movement controls between input exchanges.</summary>
    internal void SettleIdle()
    {
        // This does nothing outside the Exploring phase or without a field, so a pending question
        // or a left session is untouched.
        if (Phase != FieldPhase.Exploring || _state.Field is not { } field) return;
        ArmControlledActscript(_state);
        PlayerStep.RunBlockCopyUnderPlayer(_state, _data.Maps.Sections(_state.Saved.Map));
        foreach (int s in field.Roles.Followers)
        {
            if (s < 0 || s >= 49 || field.Entities[s] is not { Present: true } follower)
                continue;
            if (follower.Script.Kind != EntityActscriptKind.Follower)
                continue;
            field.Entities[s] = follower with { Collision = MapEntities.FollowerCollision };
        }
    }

    private bool ProcessMapEvent(ServiceContext context, ExitRecord exit, MapEvent pending)
    {
        var field = FieldOf(context.State);
        // The pending event is cleared before its handler runs, so a handler can queue a new
        // event, which Loop then picks up.
        field.PendingEvent = null;
        switch (pending.Kind)
        {
            case MapEventKind.Warp:
                if (pending.Scroll)
                {
                    // A scroll warp changes the map without leaving the loop, so no exit is
                    // recorded.
                    ScrollTransition(context, pending);
                    return true;
                }
                MakeEntityIdle(context);
                exit.Warp = pending;
                return false;
            case MapEventKind.ZoneEvent:
                MapEventRunner.RunZoneEvent(context, _data.Events(context.State), pending.X, pending.Y);
                return true;
            case MapEventKind.IntoCaravan:
                BoardCaravan(context);
                return true;
            case MapEventKind.IntoRaft:
                throw new NotSupportedException(
                    "the raft's boarding (MapEventType3, vehiclefunctions.asm:119-143) is outside this session: " +
                    "the plan puts the raft out of scope (docs/tasks/wave2b-field.md §1.4)");
            case MapEventKind.OutOfRaft:
                throw new NotSupportedException(
                    "leaving the raft (MapEventType5, vehiclefunctions.asm:160-180) is outside this session: " +
                    "the plan puts the raft out of scope (docs/tasks/wave2b-field.md §1.4)");
            case MapEventKind.OutOfCaravan:
                throw new NotSupportedException(
                    "leaving the caravan (MapEventType4, vehiclefunctions.asm:47-63) moves the player one cell forward " +
                    "with ac_moveFacRelPos 0,1 (esc09, entityscriptengine_2.asm:1266-1295) on actscripts no decoded " +
                    "library holds, so its end state is not established here");
            default:
                throw new NotSupportedException(
                    $"the map event {pending.Kind} is not one ProcessMapEvent handles (explorationfunctions_2.asm:211-227)");
        }
    }

    /// <summary>
    /// A scroll warp: the edge transition onto the destination map without leaving the
    /// exploration loop — the new map's layout, the player's cell, and the raft and
    /// follower settlement.
    /// </summary>
    private void ScrollTransition(ServiceContext context, MapEvent warp)
    {
        var state = context.State;
        var field = FieldOf(state);
        MakeEntityIdle(context);
        if (warp.Map < 0)
            throw new NotSupportedException(
                $"a scroll warp names no map (MAP_EVENT_PARAM_2 $FF): the branch writes the byte straight into CURRENT_MAP (:279) and no vanilla scroll warp leaves the map out");
        int newMap = warp.Map;
        // The drought overworld becomes the restored one once its battle is completed.
        if (newMap == MapOverworldPacalonDrought && GameFlags.Check(state.Saved, BattleScripts.CompletedFlagOf(BattleRestoresPacalon)))
            newMap = MapOverworldPacalon;
        state.Saved.Map = newMap;
        // The layout is built after Saved.Map is written, using the saved flags as they stand.
        field.Layout = _data.Maps.Layout(newMap, flag => GameFlags.Check(state.Saved, flag));
        var player = PlayerOf(field);
        field.Entities[PlayerEntity] = player with
        {
            X = warp.X >= 0 ? warp.X : player.X,
            Y = warp.Y >= 0 ? warp.Y : player.Y,
        };
        // The player is read again so that the raft declaration uses the updated cell.
        player = PlayerOf(field);
        MapEntities.DeclareRaftEntity(state, player.X, player.Y);
        SettleDeclaredActscripts(field);
    }

    /// <summary>
    /// Boarding the caravan: the player moves onto the caravan pawn's cell and takes its
    /// sprite, the followers gather on that cell, and the caravan's follower faces down.
    /// </summary>
    private void BoardCaravan(ServiceContext context)
    {
        var state = context.State;
        var field = FieldOf(state);
        var caravan = field.Entities[CaravanEntity];
        if (caravan is not { Present: true })
            throw new NotSupportedException(
                $"the player boards the caravan and entity {CaravanEntity} (ENTITY_CARAVAN) holds none: the " +
                $"pawn the caravan is declared in (task F-10) is missing");
        var player = PlayerOf(field);
        field.Entities[PlayerEntity] = player with
        {
            X = caravan.X,
            Y = caravan.Y,
            Sprite = MapSpriteCaravan,
            Look = player.Look with { Resize = false },
            Script = new EntityActscript(EntityActscriptKind.Other, null),
        };
        // The boarded player is read back so that the followers gather on the caravan's cell.
        var boarderPosition = field.Entities[PlayerEntity];
        foreach (int s in field.Roles.Followers)
        {
            if (s < 0 || s >= 49 || !field.Entities[s].Present)
                continue;
            field.Entities[s] = field.Entities[s] with { X = boarderPosition.X, Y = boarderPosition.Y };
        }
        // The ally role for number 30 may hold an out-of-range slot, so it is bounds-checked
        // before use.
        int s30 = field.Roles.Allies[CaravanFollowerNumber];
        if (s30 >= 0 && s30 < 49 && field.Entities[s30].Present)
            field.Entities[s30] = field.Entities[s30] with { Facing = FacingDown };
        state.PlayerType = PlayerVehicle.Caravan;
    }
    private void ActionEntry(ServiceContext context, ExitRecord exit, FieldButton button)
    {
        var state = context.State;
        // The player goes idle before either button is handled.
        MakeEntityIdle(context);
        if (button == FieldButton.A)
        {
            OpenFieldMenu(context);
            Loop(context, exit);
            return;
        }
        var field = FieldOf(state);
        var player = PlayerOf(field);
        // Riding the caravan, the action button opens the caravan's item menu.
        if (RidingCaravan(field, player))
        {
            var caravanData = _data.Menu(state);
            CaravanItems.Menu(context, _data.Battle.Items, caravanData.Tables, _data.Battle.Battle, null);
            Loop(context, exit);
            return;
        }
        // An entity the player faces runs its own event first.
        if (Probes.GetActivatedEntity(field) is { } act)
        {
            int ep = EntityNumberOf(field, act.Entity);
            MapEventRunner.RunEntityEvent(context, _data.Events(state), ep, act.Facing, act.PlayerFacing);
            Loop(context, exit);
            return;
        }
        // Otherwise the search of the area.
        var fieldData = _data.Menu(state);
        var amap = Probes.CheckArea(field, state.Saved,
            fieldData.Chests, fieldData.OtherItems, fieldData.AreaDescriptions,
            SearchSource.PlayerAction);
        if (amap.Return != AreaOutput.NothingDone)
        {
            MapEventRunner.ShowSearch(context, fieldData.Events, amap, SearchSource.PlayerAction);
            Loop(context, exit);
            return;
        }
        // Neither probe found anything: the menu.
        OpenFieldMenu(context);
        Loop(context, exit);
    }

    private void OpenFieldMenu(ServiceContext context)
        => FieldMenuRules.FieldMenu(context, _data.Menu(context.State), null);

    /// <summary>
    /// Arms the player's controlled actscript, unless a map event is pending.
    /// </summary>
    private static void ArmControlledActscript(GameState state)
    {
        var field = FieldOf(state);
        // While a map event is pending, the player keeps the actscript that the event path gave
        // it.
        if (field.PendingEvent is not null)
            return;
        ApplyControlledCharacterFlags(field);
        SetControlledActscript(state);
    }
    /// <summary>The caravan is on the player's cell with the caravan sprite.</summary>
    private static bool RidingCaravan(FieldState field, FieldEntity? player)
    {
        var caravan = field.Entities[CaravanEntity];
        if (caravan is not { Present: true }) return false;
        // Callers pass the result of PlayerOf, so player is never null here.
        return caravan.Sprite == MapSpriteCaravan && caravan.X == player!.X && caravan.Y == player.Y;
    }
    /// <summary>The event number of the entity in a slot: ally roles 0..31 keep their
    /// number, the NPC roles and the raft are offset by the NPC index difference.</summary>
    private static int EntityNumberOf(FieldState field, int slot)
    {
        // Event indices run 0..31 over the ally roles, 32..62 over Npcs[0..30], and 63 over the
        // raft. Allies keep their index and the rest add 96, so NPC index 32 becomes 128 and the
        // raft becomes 159.
        for (int i = 0; i < 64; i++)
        {
            int s = i < AllyEntityEntries ? field.Roles.Allies[i]
                : i < 63 ? field.Roles.Npcs[i - AllyEntityEntries]
                : field.Roles.Raft;
            if (s == slot)
                return i < AllyEntityEntries ? i : NpcIndexDifference + i;
        }
        // A slot held by no role yields 0, the same number as ally 0.
        return 0;
    }

    /// <summary>
    /// An event is beginning: the player goes idle.
    /// </summary>
    private static void MakeEntityIdle(ServiceContext context)
    {
        var field = FieldOf(context.State);
        var player = field.Entities[PlayerEntity];
        // Unlike PlayerOf, this silently does nothing when the player is absent.
        if (player is not { Present: true }) return;
        field.Entities[PlayerEntity] = player with
        {
            Script = new EntityActscript(EntityActscriptKind.Other, null),
        };
    }
    /// <summary>The player's controlled actscript: walking on foot, fast otherwise.</summary>
    private static void SetControlledActscript(GameState state)
    {
        var field = FieldOf(state);
        var kind = state.PlayerType == PlayerVehicle.Bowie
            ? EntityActscriptKind.PlayerControl : EntityActscriptKind.VehicleControl;
        field.Entities[PlayerEntity] = PlayerOf(field) with
        {
            Script = new EntityActscript(kind, null),
        };
    }

    /// <summary>
    /// One exploration move: the step itself with its sound, the warp sound when the
    /// step armed a plain warp, the controlled actscript and followers, then the
    /// pending events.
    /// </summary>
    private void StepEntry(ServiceContext context, ExitRecord exit, FieldDirection direction)
    {
        var state = context.State;
        // The player's collision flags are set before the step is tested.
        ApplyControlledCharacterFlags(FieldOf(state));
        bool strayed = PlayerStep.Step(state, direction, _data.Maps.Sections(state.Saved.Map));
        if (strayed)
            context.Emit(new SoundPlayed(SoundCommand.FromWord(92)));
        var field = FieldOf(state);
        // The warp sound plays only for a plain warp the step armed, never for a scroll warp.
        if (field.PendingEvent is { Kind: MapEventKind.Warp, Scroll: false })
            context.Emit(new SoundPlayed(SoundCommand.FromWord(89)));
        // The controlled actscript is set after the step and overwrites the collision-only change
        // made earlier.
        SetControlledActscript(state);
        _data.World(state).SettleFollowers();
        Loop(context, exit);
    }

    private static void ApplyControlledCharacterFlags(FieldState field)
    {
        var player = PlayerOf(field);
        field.Entities[PlayerEntity] = player with { Collision = new EntityCollision(true, true, true) };
    }

    private static FieldState FieldOf(GameState state)
        => state.Field ?? throw new InvalidOperationException(
            "a field call runs between battles, where GameState.Field is the map (F-34); it is null in marathon mode and in battle");

    private static FieldEntity PlayerOf(FieldState field)
    {
        var player = field.Entities[PlayerEntity];
        if (player is not { Present: true })
            throw new NotSupportedException(
                $"entity {PlayerEntity} is not on the map, so the field has no player (WaitForEvent puts entity {PlayerEntity} under the pad, explorationfunctions_2.asm:181-187)");
        return player;
    }

    /// <summary>
    /// A handed cell wins over the current one, and the call throws only when both are missing.
    /// </summary>
    private static int Cell(int? cell, int? current)
        => cell ?? current ?? throw new NotSupportedException(
            "the map entry was handed no player cell and the field has none to keep: entity 0 is not on the map");

    private sealed class ExitRecord
    {
        public MapEvent? Warp { get; set; }
        public BattleTrigger? Battle { get; set; }
    }

    private enum FieldButton
    {
        A = 0,
        C = 1,
    }
}
