using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Data.Services;
using SF2.Core.Field;
using SF2.Core.Field.Services;
using SF2.Core.Game.Marathon;

namespace SF2.Core.Game;

/// <summary>
/// One marathon run as a stepwise session: the camp between battles, and a
/// battle played to its end and then left.
/// 
/// A battle is a <see cref="BattleSession"/> owned here.  When it has finished,
/// <see cref="EndBattle"/> copies it back into <see cref="State"/> and the
/// session returns to <see cref="GameMode.Camp"/>, or to
/// <see cref="GameMode.Finished"/> when the schedule has no battle left.
/// 
/// A retry simply fights the same battle again: nothing of the schedule changed,
/// so the player is back in the same camp.
/// </summary>
public sealed class MarathonSession : IGameSession
{
    /// <summary>The flag that marks a saved game as a suspended battle.</summary>
    private const int SuspendedBattleFlag = 88;

    /// <summary>
    /// A bit value, not a bit index. Only this bit of Activation is set or cleared by SetAiControl.
    /// </summary>
    private const int AiControlledBit = 4;

    private readonly MarathonData _data;

    /// <summary>
    /// _run is non-null only in Asking, and _battle only in Battle. Every step that changes _mode
    /// keeps these two fields in step with it.
    /// </summary>
    private GameState _state;
    private GameMode _mode;
    private ServiceRun? _run;
    private BattleSession? _battle;

    private MarathonSession(GameState state, MarathonData data, GameMode mode)
    {
        _state = state;
        _data = data;
        _mode = mode;
    }

    /// <summary>
    /// The schedule this run follows: the one the data carried, else the vanilla
    /// campaign.
    /// </summary>
    public MarathonSchedule Schedule => _data.Schedule ?? MarathonSchedule.Vanilla;

    /// <summary>
    /// Begins a run: a new game's state with the marathon attached, the initial
    /// allies joined, and the camp open at the schedule's first battle.
    /// 
    /// The state is copied for the run: the caller's is never moved, so several
    /// runs may be begun from one start.
    /// </summary>
    public static MarathonSession Begin(GameState newGame, MarathonData data)
    {
        ArgumentNullException.ThrowIfNull(newGame);
        ArgumentNullException.ThrowIfNull(data);
        // Beginning over an existing run would reset its progress, so such a state must go to
        // Continue instead.
        if (newGame.Marathon is not null)
        {
            throw new ArgumentException(
                "the state is already a marathon run: continue it instead of beginning a new one",
                nameof(newGame));
        }

        var schedule = data.Schedule ?? MarathonSchedule.Vanilla;
        var state = GameStateCopy.Clone(newGame);
        state.Marathon = new MarathonProgress
        {
            Schedule = schedule.Id,
            NextBattle = schedule.First,
            Won = [],
            Skipped = [],
            Joined = [],
            Retries = 0,
            LastOutcome = null,
        };
        BattleBridge.HealAtMapEntry(state, data.Battle.Items);
        // ApplyJoins returns a new state whenever there are joins, so its result must be assigned
        // back.
        state = ApplyJoins(state, schedule.InitialJoins);
        return new MarathonSession(state, data, GameMode.Camp);
    }

    /// <summary>
    /// Takes a run up from a saved game.  A save marked as a suspended battle
    /// resumes the battle it holds; any other save opens the camp, or finishes
    /// when the schedule has no battle left.
    /// </summary>
    public static MarathonSession Continue(GameState saved, MarathonData data)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(data);
        if (saved.Marathon is null)
        {
            throw new ArgumentException(
                "the state is not a marathon run (GameState.Marathon is null)",
                nameof(saved));
        }

        var progress = saved.Marathon;
        var state = GameStateCopy.Clone(saved);
        if (SaveGame.IsSuspendedBattle(state))
        {
            // The flag is cleared on the copy before the battle resumes, so the resumed run's
            // state no longer reads as a suspended save.
            GameFlags.Clear(state.Saved, SuspendedBattleFlag);
            // BattleOptions reads _data through the instance, so the session has to exist before
            // the battle it resumes.
            var session = new MarathonSession(state, data, GameMode.Battle);
            session._battle = BattleSession.Resume(
                state.Saved, data.Battle, session.BattleOptions(state));
            return session;
        }
        return new MarathonSession(
            state, data, progress.NextBattle is null ? GameMode.Finished : GameMode.Camp);
    }

    public GameState State => _state;
    public GameMode Mode => _mode;
    public Question? Pending => _run?.Pending;
    public BattleSession? Battle => _battle;

    /// <summary>
    /// The camp's open commands: the caravan, the church, the shops due before
    /// the next battle in the order the schedule names them, each once, then the
    /// fight — and skip, when the next battle is optional.
    /// 
    /// Nothing here caches: the next battle is re-read each time.
    /// Empty while a service or a battle is running.
    /// </summary>
    public IReadOnlyList<CampCommand> Commands
    {
        get
        {
            // Commands are offered only in Camp with a next battle. Do checks against this list,
            // so in any other mode every command is refused.
            if (_mode != GameMode.Camp
                || _state.Marathon?.NextBattle is not { } next)
            {
                return [];
            }

            var commands = new List<CampCommand> { new OpenCaravan(), new OpenChurch() };
            // A shop named by several stocks before one battle is offered once, at its first
            // position. For example, stocks for shops 3, 1, 3 give OpenShop(3), then OpenShop(1).
            var opened = new List<int>();
            foreach (var stock in Schedule.ShopsBefore(next))
            {
                if (!opened.Contains(stock.Shop))
                {
                    opened.Add(stock.Shop);
                    commands.Add(new OpenShop(stock.Shop));
                }
            }
            commands.Add(new FightBattle());
            if (Schedule.IsOptional(next))
            {
                commands.Add(new SkipBattle());
            }
            return commands;
        }
    }

    public IReadOnlyList<GameEvent> Do(CampCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Records compare by value, so a newly built OpenShop(3) matches the one offered.
        if (!Commands.Contains(command))
        {
            throw new ArgumentException(
                $"{command} is not offered now (mode {_mode}, {Commands.Count} command(s) open)",
                nameof(command));
        }
        return command switch
        {
            OpenCaravan => RunService(Caravan),
            OpenChurch => RunService(Church.Menu(_data.Battle.Battle)),
            OpenShop shop => RunService(ShopOf(shop.Shop)),
            FightBattle => Fight(),
            SkipBattle => Skip(),
            _ => throw new ArgumentOutOfRangeException(nameof(command), command, "not a camp command"),
        };
    }

    public IReadOnlyList<GameEvent> Answer(Answer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        if (_mode != GameMode.Asking || _run is null)
        {
            throw new InvalidOperationException($"no service is waiting for an answer (mode {_mode})");
        }
        var events = _run.Answer(answer);
        // The run's state is taken after every answer, not only at the end, so State shows a
        // service partway through.
        _state = _run.State;
        if (_run.Finished)
        {
            _run = null;
            _mode = GameMode.Camp;
        }
        return events;
    }

    public IReadOnlyList<GameEvent> EndBattle()
    {
        if (_mode != GameMode.Battle || _battle is null)
        {
            throw new InvalidOperationException($"no battle is running (mode {_mode})");
        }
        if (_battle.Phase != BattlePhase.Finished)
        {
            throw new InvalidOperationException(
                $"the battle is still being played (phase {_battle.Phase})");
        }
        var exit = _battle.Exit
            ?? throw new InvalidOperationException("the battle has finished without an exit");

        var state = BattleBridge.Leave(_state, _battle.State, exit.Placement).Game;
        var progress = state.Marathon
            ?? throw new InvalidOperationException("the marathon run lost its progress");
        progress.LastOutcome = exit.Outcome;
        if (exit.Outcome == BattleOutcome.Victory)
        {
            // Only a victory appends to Won, resets Retries and moves on. A defeat leaves
            // NextBattle where it was, so the camp offers the same battle again.
            progress.Won = [.. progress.Won, exit.Battle];
            progress.Retries = 0;
            // ApplyJoins may return a clone, which makes the progress local belong to a discarded
            // state. That is why the next battle is written through state.Marathon.
            state = ApplyJoins(state, Schedule.JoinsAfter(exit.Battle));
            state.Marathon!.NextBattle = Schedule.Next(exit.Battle);
        }
        else
        {
            // Retries counts consecutive defeats; a victory or a skip sets it back to 0.
            progress.Retries++;
        }

        // The party is healed after every battle, won or lost, before the camp reopens.
        BattleBridge.HealAtMapEntry(state, _data.Battle.Items);
        _battle = null;
        _state = state;
        _mode = state.Marathon!.NextBattle is null ? GameMode.Finished : GameMode.Camp;
        return [new BattleEnded(exit)];
    }

    /// <summary>
    /// Suspends the battle in progress.
    /// 
    /// The returned state is the game suspended — it carries the suspended battle
    /// (<see cref="GameState.Saved"/>) with the suspended-battle flag set, and is
    /// what the caller writes to the save file.  The session is then finished.
    /// </summary>
    public GameState SuspendBattle()
    {
        if (_mode != GameMode.Battle || _battle is null)
        {
            throw new InvalidOperationException($"no battle is running (mode {_mode})");
        }

        // The copy leaves _state as it was until the assignment below.
        var state = GameStateCopy.Clone(_state);
        // The battle's current state replaces Saved, so the save holds the battle in progress
        // rather than its starting state.
        state.Saved = BattleStateCopy.Clone(_battle.State);
        // The elapsed time is set to 0 on every suspend.
        state.SuspendedBattleSeconds = 0;
        GameFlags.Set(state.Saved, SuspendedBattleFlag);
        _battle = null;
        _state = state;
        // The session is spent: it holds a checkpoint, not a run.
        _mode = GameMode.Finished;
        // The caller gets its own clone, so changing it does not change State.
        return GameStateCopy.Clone(state);
    }

    private void Caravan(ServiceContext context) =>
        SF2.Core.Game.Caravan.CaravanItems.Menu(
            context, _data.Battle.Items, Tables(), _data.Battle.Battle, null);

    private ServiceRoutine ShopOf(int shop)
    {
        var tables = Tables();
        // An out-of-range shop index is reported here along with the table's size, rather than
        // failing as an array index.
        if (shop < 0 || shop >= tables.Shops.Length)
        {
            throw new ArgumentException(
                $"shop {shop} is not one of the ROM's {tables.Shops.Length} inventories", nameof(shop));
        }
        return Shop.Menu(_data.Battle.Battle, tables.Shops[shop]);
    }

    private ServiceTables Tables() =>
        _data.Tables ?? throw new InvalidOperationException(
            "the camp's services read the service tables (task F-06): build MarathonData with them");

    private IReadOnlyList<GameEvent> RunService(ServiceRoutine routine)
    {
        var run = new ServiceRun(routine, _state);
        var events = run.Start();
        // A service that ends within Start never asks anything, so the camp stays open and no run
        // is kept.
        _run = run.Finished ? null : run;
        _state = run.State;
        _mode = run.Finished ? GameMode.Camp : GameMode.Asking;
        return events;
    }

    /// <summary>
    /// Fights the battle the schedule expects next: the battle's unlock flag and
    /// its flag settings are applied to a copy of the state, and the battle is
    /// set up from that copy.
    /// </summary>
    private IReadOnlyList<GameEvent> Fight()
    {
        var number = _state.Marathon?.NextBattle
            ?? throw new InvalidOperationException("the schedule has no battle left to fight");
        var battle = Schedule.Find(number)
            ?? throw new InvalidOperationException(
                $"battle {number} is not in the schedule {Schedule.Id}");

        // Flags are set on a copy. _state is replaced only once FromGame has returned, so a throw
        // during set-up leaves the camp unchanged.
        var prepared = GameStateCopy.Clone(_state);
        GameFlags.Set(prepared.Saved, battle.UnlockFlag);
        // Settings apply in list order after the unlock flag. A later setting for the same flag
        // wins, and a clear can undo the unlock flag.
        foreach (var flag in battle.Flags)
        {
            if (flag.Set)
            {
                GameFlags.Set(prepared.Saved, flag.Flag);
            }
            else
            {
                GameFlags.Clear(prepared.Saved, flag.Flag);
            }
        }

        var start = BattleStart.FromGame(prepared, number, _data.Battle, null, true, null, true);
        _battle = new BattleSession(start.Saved, _data.Battle, BattleOptions(start));
        _state = start;
        _mode = GameMode.Battle;
        return [new BattleStarted(number)];
    }

    /// <summary>
    /// Leaves the battle unfought: it is recorded as skipped, the schedule moves
    /// on to the battle after it, and the retries start again.
    /// </summary>
    private IReadOnlyList<GameEvent> Skip()
    {
        // The skip is made on a clone that replaces _state at the end. Won and LastOutcome are
        // left untouched.
        var state = GameStateCopy.Clone(_state);
        var progress = state.Marathon
            ?? throw new InvalidOperationException("the marathon run lost its progress");
        var number = progress.NextBattle
            ?? throw new InvalidOperationException("the schedule has no battle left to skip");
        progress.Skipped = [.. progress.Skipped, number];
        progress.NextBattle = Schedule.Next(number);
        progress.Retries = 0;
        _state = state;
        if (progress.NextBattle is null)
        {
            // the schedule's last battle may be skipped, and that ends the run
            _mode = GameMode.Finished;
        }
        return [];
    }

    private BattleSessionOptions BattleOptions(GameState state) =>
        GameBattleOptions.WithEgress(_data.BattleOptions, state, playBattleStartCutscene: true);

    /// <summary>
    /// Applies the joins a battle brings: an ally joins the force once, and its
    /// AI control is switched on or off as the join says.
    /// </summary>
    private static GameState ApplyJoins(GameState state, IReadOnlyList<MarathonJoin> joins)
    {
        // With no joins, the same state object is returned rather than a copy.
        if (joins.Count == 0)
        {
            return state;
        }

        var state2 = GameStateCopy.Clone(state);
        var progress = state2.Marathon
            ?? throw new InvalidOperationException("the marathon run lost its progress");
        var joined = progress.Joined.ToList();
        foreach (var join in joins)
        {
            switch (join.Kind)
            {
                case MarathonJoinKind.Join:
                case MarathonJoinKind.JoinWithAi:
                    // An ally already in Joined does not join again, but a JoinWithAi for it still
                    // switches its AI control on.
                    if (!joined.Contains(join.Ally))
                    {
                        ForceMembership.JoinForce(state2.Saved, join.Ally);
                        joined.Add(join.Ally);
                    }
                    if (join.Kind == MarathonJoinKind.JoinWithAi)
                    {
                        SetAiControl(state2.Saved, join.Ally, on: true);
                    }
                    break;
                // Turning AI off applies whether or not the ally is in Joined.
                case MarathonJoinKind.AiControlOff:
                    SetAiControl(state2.Saved, join.Ally, on: false);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(joins), join.Kind, "not a join the schedule defines");
            }
        }
        progress.Joined = [.. joined];
        return state2;
    }

    private static void SetAiControl(BattleState state, int ally, bool on)
    {
        // Only the low byte of the ally number picks the combatant. For example, 0x105 and 0x05
        // address the same one.
        var fighter = BattlefieldGrid.CombatantAt(state, ally & 0xFF);
        // Only bit value 4 changes: Activation 0x13 becomes 0x17 when switched on, and 0x17 goes
        // back to 0x13 when switched off.
        fighter.Activation = on
            ? fighter.Activation | AiControlledBit
            : fighter.Activation & ~AiControlledBit;
    }
}
