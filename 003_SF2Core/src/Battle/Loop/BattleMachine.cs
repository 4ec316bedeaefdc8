using System.Collections.Immutable;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Random;
using SF2.Core.Script;
using SF2.Core.Sound;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// The battle's turn loop (port of <c>LoadBattle</c>/<c>InitializeExecuteNextBattleTurn</c>/
/// <c>UpdateBattle</c>).
/// </summary>
/// <remarks>
/// The turn order draws come from <see cref="BattleSessionData.Setups"/> and the player's whole
/// decision from the caller's <see cref="TurnAction"/>. <see cref="BattleSessionOptions.Ai"/>
/// drives the enemies unless <see cref="BattleSessionOptions.ControlOpponent"/> hands them to the
/// caller. The battle's end is the exit tables (<see cref="BattleSessionData.Exits"/>); an
/// unarmed machine refuses to finish.
/// </remarks>
internal sealed class BattleMachine
{
    const int EnemyFirst = 128;
    const int AllyCount = 30;
    const int EnemyCount = 32;
    const int NoCell = 255;
    const int GridWidth = 48;
    const int GridCells = 2304;
    /// <summary>
    /// <c>BATTLE_PARAMETER_AI_MUDDLED</c>: set on a combatant struck by fear. Such a combatant is
    /// AI-controlled whatever its side.
    /// </summary>
    const int StatusMuddleAiBit = 0x04;
    /// <summary>
    /// The kiwi's class number — the enemy class whose innate breath the attack rolls.
    /// </summary>
    const int ClassMonster = 28;
    /// <summary>
    /// The kiwi's innate flame-breath chance: one turn in four.
    /// </summary>
    const int KiwiFlameBreathChance = 4;

    /// <summary>
    /// <c>BATTLE_VERSUS_TAROS</c>: the fight with the dragon. At the start of combatant 0's turn
    /// in this battle the flag below is cleared.
    /// </summary>
    const int BattleVersusTaros = 18;

    /// <summary>
    /// <c>FLAG_ATTACKING_TAROS_WITH_ACHILLES_SWORD</c>.
    /// </summary>
    const int FlagAttackingTarosWithAchilles = 112;
    const int SpellKiwi = 41;
    /// <summary>
    /// The kiwi's breath level bands: from level 32, 40 and 50 on it breathes one level higher.
    /// </summary>
    const int KiwiFlameBreathLevel1 = 0x20;
    const int KiwiFlameBreathLevel2 = 40;
    const int KiwiFlameBreathLevel3 = 50;
    /// <summary>
    /// index = <c>EGRESS</c>: the spell that leaves the battle.
    /// </summary>
    const int SpellEgress = 10;

    /// <summary>
    /// index = <c>ITEM_ANGEL_WING</c>: the item that leaves the battle.
    /// </summary>
    const int ItemAngelWing = 4;
    const int SpellEntryMask = 63;
    const int ItemEntryMask = 127;
    const int NoSpell = 63;
    const int NoItem = 127;

    /// <summary>The size of the AI's last-target and memory tables.</summary>
    const int AiTableSize = 48;

    /// <summary>No target recorded in the AI's last-target table.</summary>
    const byte NoAiTarget = 0xFF;

    const int InactionChanceCurse = 4;
    const int InactionChanceStun = 4;
    const int SpecialCriticalChance = 16;
    const int ExpToLevel = 100;
    const int ExpCap = 200;
    const int NoLevelUp = 255;

    /// <summary>
    /// <c>BATTLESCENE_ACTORS_LIST</c>: the last shown ally and enemy.
    /// </summary>
    const int LastAlly = 1;
    const int LastEnemy = 3;
    const byte NoCombatant = 255;

    /// <summary>
    /// The acting combatant and its copy in the battlescene's actors list.
    /// </summary>
    const int ActorSlot = 4;
    const int ActorCopySlot = 5;

    /// <summary>The battle's action kinds (<c>BATTLE_ACTION_*</c>).</summary>
    const int ActionAttack = 0;
    const int ActionCastSpell = 1;
    const int ActionUseItem = 2;
    const int ActionBurstRock = 4;
    /// <summary>
    /// <c>BATTLE_ACTION_LOST_DUE_TO_MUDDLE</c>: a muddled turn.
    /// </summary>
    const int ActionMuddled = 5;

    /// <summary>
    /// <c>BATTLE_ACTION_PRISM_LASER</c>.
    /// </summary>
    const int ActionPrismLaser = 6;

    /// <summary>
    /// The draw a muddled turn makes before its actor loses the action.
    /// </summary>
    const int MuddledLineChance = 16;

    /// <summary>The battlescene's attack types after the first one.</summary>
    const int AttackTypeSecond = 1;
    const int AttackTypeCounter = 2;

    /// <summary>
    /// <c>AFTER_TARGET_LOOP</c>: the target counter of a second attack and a counterattack.
    /// </summary>
    const int AfterTargetLoop = 65535;

    /// <summary>
    /// <c>CLASS_MMNK</c>: one of the two classes whose attack may land a special critical.
    /// </summary>
    const int ClassMmnk = 20;

    /// <summary>
    /// <c>CLASS_RBT</c>: the other class whose attack may land a special critical.
    /// </summary>
    const int ClassRbt = 29;

    /// <summary>
    /// <c>scrScrollBattleScene</c>'s spell-animation table index mask
    /// (<c>scrSpellAnimationsTable &amp; 31</c>).
    /// </summary>
    const int SpellAnimationMaskIndex = 31;
    /// <summary>
    /// <c>BATTLE_SPELL_ANIMATION_DAO</c>: the first invocation (number 17).
    /// </summary>
    const int SpellAnimationDao = 17;
    /// <summary>
    /// <c>BATTLE_SPELL_ANIMATION_ATLAS</c>: the last invocation (number 20).
    /// </summary>
    const int SpellAnimationAtlas = 20;

    public BattleState State;
    public readonly BattleSessionData Data;
    public readonly BattleSessionOptions Options;
    public int Round;
    public BattleOutcome? Outcome;
    public BattleExit Exit;
    public BattlePhase Phase = BattlePhase.NotStarted;
    public GridPoint[] Destinations = Array.Empty<GridPoint>();
    public GridPoint[] Walkable = Array.Empty<GridPoint>();

    /// <summary>The events the loop emitted, in order.</summary>
    public List<BattleEvent> Events = new();

    /// <summary>
    /// The path of every combatant that moved, in the order they moved.
    /// </summary>
    public List<MovePath> Paths = new();

    /// <summary>
    /// The facing of the combatants that moved; the leader's is handed to the victory exit.
    /// </summary>
    public Dictionary<int, int> Facings = new();

    readonly List<ScriptStep> _script = new();
    readonly List<ScriptReaction> _sink = new();

    public BattleMachine(BattleState state, BattleSessionData data, BattleSessionOptions options)
    {
        State = state;
        Data = data;
        Options = options;
    }

    /// <summary>A copy of the machine over a copy of the state, with no events recorded.</summary>
    public BattleMachine Fork() => new(BattleStateCopy.Clone(State), Data, Options)
    {
        Round = Round,
        Phase = Phase,
        Outcome = Outcome,
        Exit = Exit,
        Destinations = Destinations,
        Walkable = Walkable,
        Facings = new Dictionary<int, int>(Facings),
    };

    /// <summary>The combatant whose decision is pending, or -1.</summary>
    public int CurrentActor =>
        (Phase == BattlePhase.AwaitingPlayer || Phase == BattlePhase.AwaitingAi)
        && State.CurrentTurn < State.TurnOrder.Length
            ? State.TurnOrder[State.CurrentTurn].Combatant
            : -1;

    public Combatant Find(int index) => BattlefieldGrid.CombatantAt(State, index);

    /// <summary>
    /// Enemy indices have bit 7 set, 128 to 159. Allies are 0 to 29.
    /// </summary>
    static bool IsEnemy(int index) => (index & EnemyFirst) != 0;

    /// <summary>
    /// A muddled or fear-struck combatant is always AI-controlled; otherwise an enemy is unless the
    /// opponent is controlled, and an ally is when the battle runs by itself.
    /// </summary>
    public bool IsAiControlled(int actor)
    {
        Combatant c = Find(actor);
        // Bit 2 of the activation makes any combatant AI-controlled, as muddle does.
        if (c.Status.Muddle != 0 || (c.Activation & StatusMuddleAiBit) != 0)
            return true;
        return IsEnemy(actor) ? !Options.ControlOpponent : Options.AutoBattle;
    }

    public static bool CannotAct(Combatant c) => c.Status.Sleep != 0 || c.Status.Stun;

    /// <summary>Starts the battle: the opening cutscene, the first round and the first turn.</summary>
    public void Begin()
    {
        if (Phase != BattlePhase.NotStarted)
            throw new InvalidOperationException("the battle has already started");
        if (Options.PlayBattleStartCutscene)
            PlayBattleStartCutscene();
        StartRound();
        Advance();
    }

    /// <summary>Resumes a battle whose turn order is already in the state.</summary>
    public void Resume()
    {
        if (Phase != BattlePhase.NotStarted)
            throw new InvalidOperationException("the battle has already started");
        // The turn order is taken from the state as it is, so no round is started. The AI's
        // last-target table is reset to 0xFF and its memory to zeros.
        Round = 1;
        State.Ai = State.Ai with
        {
            LastTarget = Enumerable.Repeat(NoAiTarget, AiTableSize).ToArray(),
            Memory = new byte[AiTableSize],
        };
        Advance();
    }

    void PlayBattleStartCutscene()
    {
        IReadOnlyList<ScriptEvent> events = BattleStartCutscene.Execute(State, Data.BattleStartScripts);
        if (events.Count == 0)
            return;
        Events.Add(new BattleStartCutsceneStarted(BattleStartCutscene.FlagOf(State.Battle.Value)));
        foreach (ScriptEvent e in events)
            Events.Add(new CutsceneEvent(e));
    }

    void StartRound()
    {
        Round++;
        Dictionary<int, int> before = State.Combatants
            .Where(c => c.Side == Side.Enemy)
            .ToDictionary(c => c.Index, c => c.Activation);
        EnemyActivation.ActivateEnemies(State, Data.Setups);
        RegionCutscenePlayed? region = RegionCutscenes.Run(State, Data.RegionScripts);
        // Spawning comes before TurnOrder.Generate, so the order is drawn over the field as it
        // stands after spawning.
        int[] spawned = SpawnEnemies();
        TurnOrder.Generate(State);
        // An enemy counts as activated when its low two activation bits went from zero to nonzero
        // this round.
        int[] activated = State.Combatants
            .Where(c => c.Side == Side.Enemy && c.IsActive
                && (c.Activation & 3) != 0 && (before[c.Index] & 3) == 0)
            .Select(c => c.Index)
            .ToArray();
        if (region is not null)
        {
            Events.Add(new RegionCutsceneStarted(region.Region, region.Flag));
            foreach (ScriptEvent e in region.Events)
                Events.Add(new CutsceneEvent(e));
        }

        Events.Add(new RoundStarted(Round, State.TurnOrder.Select(t => t.Combatant).ToArray(), activated));
        foreach (int index in spawned)
        {
            Events.Add(new SoundCommandPlayed(BattleSounds.Spawned()));
            Events.Add(new EnemySpawned(index));
        }
    }

    int[] SpawnEnemies()
    {
        EnemySpawnData spawns = Data.Spawns ?? new EnemySpawnData(
            Data.Setups, ImmutableArray<EnemyDefinition>.Empty, Data.Items, ImmutableArray<int>.Empty);
        EnemySpawns.PopulateTargetsListWithSpawningEnemies(State, spawns);
        var spawned = new List<int>();
        // After PopulateTargetsListWithSpawningEnemies, the targets list holds the enemies to
        // spawn.
        foreach (byte index in State.Scratch.Targets)
        {
            EnemySpawns.SpawnEnemy(State, index);
            spawned.Add(index);
        }

        return spawned.ToArray();
    }

    /// <summary>
    /// Runs turns until one needs a decision or the battle ends: dead combatants and those that
    /// cannot act skip their turn, AI turns wait for <see cref="AiTurn"/> and player turns for
    /// <see cref="PlayerTurn"/>.
    /// </summary>
    public void Advance()
    {
        while (Phase != BattlePhase.Finished)
        {
            if (State.CurrentTurn >= State.TurnOrder.Length)
            {
                StartRound();
                // An empty order would make this loop start rounds forever.
                if (State.TurnOrder.Length == 0)
                    throw new NotSupportedException("a round with an empty turn order: nobody can act");
                continue;
            }

            int actor = State.TurnOrder[State.CurrentTurn].Combatant;
            // The dead list is cleared at the start of every turn, so ProcessKilled sees only this
            // turn's deaths.
            State.Scratch.DeadCombatants = Array.Empty<byte>();
            // The flag is cleared at combatant 0's turn whether or not it can act.
            if (State.Battle.GetValueOrDefault() == BattleVersusTaros && actor == 0)
                State.SetFlags = State.SetFlags.Where(f => f != FlagAttackingTarosWithAchilles).ToArray();
            Combatant c = Find(actor);
            if (c.Hp == 0)
            {
                Events.Add(new TurnSkipped(actor, SkipReason.Dead));
                EndTurn(actor);
                continue;
            }

            Events.Add(new TurnStarted(actor));
            if (CannotAct(c))
            {
                // The turn waits for the AI only if the policy acts for the incapacitated.
                // PlayAiTurn then reports the skip.
                if (IsAiControlled(actor) && Options.Ai is { RunsWhenIncapacitated: true })
                {
                    Phase = BattlePhase.AwaitingAi;
                    Destinations = Array.Empty<GridPoint>();
                    Walkable = Array.Empty<GridPoint>();
                    return;
                }

                Events.Add(new TurnSkipped(actor, SkipReason.CannotAct));
                EndTurn(actor);
                continue;
            }

            if (IsAiControlled(actor))
            {
                Phase = BattlePhase.AwaitingAi;
                Destinations = Array.Empty<GridPoint>();
                Walkable = Array.Empty<GridPoint>();
                return;
            }

            // Walkable and Destinations are both read from the grid built here.
            BattlefieldMovement.BuildMovementRangeGrid(State, actor, Data.LandEffects);
            Walkable = MovableCells();
            Destinations = ReachableCells(actor);
            Phase = BattlePhase.AwaitingPlayer;
            return;
        }
    }

    internal GridPoint[] MovableCells()
    {
        byte[] grid = State.Scratch.MovableGrid;
        var cells = new List<GridPoint>();
        for (int i = 0; i < GridCells; i++)
        {
            // Cell i is (i % 48, i / 48). Cell 100 is (4, 2).
            if (grid[i] != NoCell)
                cells.Add(new GridPoint(i % GridWidth, i / GridWidth));
        }

        return cells.ToArray();
    }

    /// <summary>
    /// The movable squares not occupied by another ally or enemy; the actor's own square stays.
    /// </summary>
    GridPoint[] ReachableCells(int actor)
    {
        byte[] grid = State.Scratch.MovableGrid;
        var occupied = new HashSet<(int, int)>();
        foreach (Combatant other in State.Combatants)
        {
            // Indices 30 to 127 are neither allies nor enemies and never block a square. A
            // negative X means the combatant is off the field.
            if (other.Index == actor || (other.Index >= AllyCount && other.Index < EnemyFirst))
                continue;
            if (other.X >= 0)
                occupied.Add((other.X, other.Y));
        }

        Combatant c = Find(actor);
        var cells = new List<GridPoint>();
        for (int i = 0; i < GridCells; i++)
        {
            if (grid[i] == NoCell)
                continue;
            var p = new GridPoint(i % GridWidth, i / GridWidth);
            // The actor's own square stays a destination, so it can stay where it is.
            if (occupied.Contains((p.X, p.Y)) && (p.X != c.X || p.Y != c.Y))
                continue;
            cells.Add(p);
        }

        return cells.ToArray();
    }

    void EndTurn(int actor)
    {
        // Defeated cutscenes run first. Deaths are then processed and the end is checked,
        // after-turn effects follow and may kill again, and the deaths and end are checked a
        // second time. The turn advances only while the battle goes on.
        foreach (ScriptEvent e in EnemyDefeatedCutscenes.Execute(State, Data.DefeatedScripts))
            Events.Add(new CutsceneEvent(e));
        ProcessKilled();
        if (Decided())
            return;
        AfterTurn(actor);
        ProcessKilled();
        if (Decided())
            return;
        State.CurrentTurn++;
    }

    void AfterTurn(int actor)
    {
        Combatant c = Find(actor);
        int hp = c.Hp;
        int mp = c.Mp;
        StatusEffects status = c.Status;
        AfterTurnEffects.Process(State, actor, Data.Items);
        // Only a change from the values saved before Process is reported.
        if (c.Hp != hp || c.Mp != mp || c.Status != status)
            Events.Add(new AfterTurnEffect(actor, c.Hp - hp, c.Mp - mp, status, c.Status));
    }

    void ProcessKilled()
    {
        byte[] dead = State.Scratch.DeadCombatants.ToArray();
        Casualties.ProcessKilled(State, new CasualtyReport(dead, State.Scratch.BattlesceneActors[0]), Data.Items);
        if (BattleSounds.Killed(dead.Length) is { } sound)
            Events.Add(new SoundCommandPlayed(sound));
        foreach (byte index in dead)
            Events.Add(new Defeated(index));
    }

    bool Decided()
    {
        RemainingCombatants remaining = Casualties.CountRemaining(State);
        // Defeat is tested first, so a turn that empties both sides ends in defeat.
        if (remaining.Allies == 0)
            Finish(BattleExits.Defeat(State, RequireExits(), Data.RandomBattles, Options.EgressMap));
        else if (remaining.Enemies == 0)
            Finish(BattleExits.Victory(State, RequireExits(), Data.Items, LeaderFacing()));
        return Phase == BattlePhase.Finished;
    }

    int? LeaderFacing()
    {
        // When no one has moved, there is no facing to hand over.
        if (Facings.Count == 0)
            return null;
        ForceMembership.UpdateForce(State);
        IReadOnlyList<int> members = BattleParty.Members(State);
        return members.Count > 0 && Facings.TryGetValue(members[0], out int facing) ? facing : null;
    }

    BattleExitData RequireExits() => Data.Exits
        ?? throw new NotSupportedException(
            "the session data was built without the battle exit tables (BattleExitData): the battle's end is refused");

    /// <summary>
    /// Applies what the player asked for: the destination must be one of the legal ones, and the
    /// walk there is recorded before the action plays.
    /// </summary>
    public void PlayerTurn(TurnAction action)
    {
        RequireDecision();
        int actor = CurrentActor;
        if (!Destinations.AsSpan().Contains(action.Destination))
            throw new ArgumentException(
                $"{action.Destination} is not a legal destination for combatant {actor}",
                nameof(action));
        Combatant c = Find(actor);
        var from = new GridPoint(c.X, c.Y);
        if (action.Destination != from)
            Paths.Add(new MovePath(actor, WalkPath(from, action.Destination)));
        Execute(actor, action, byPolicy: false);
    }

    /// <summary>
    /// Reconstructs the walk to <paramref name="to"/> over the total move costs: from the
    /// destination, step to the neighbour with the lowest cost below the current one, and record
    /// a direct <c>{from, destination}</c> edge when there is no trace to walk back.
    /// </summary>
    public GridPoint[] WalkPath(GridPoint from, GridPoint to)
    {
        ReadOnlySpan<byte> costs = State.Scratch.TotalMoveCostGrid;
        var walk = new List<GridPoint> { to };
        GridPoint cursor = to;
        // Each step goes to a strictly cheaper neighbour, and the step count is capped at the
        // number of cells.
        for (int step = 0; cursor != from && step < GridCells; step++)
        {
            int current = costs[BattlefieldGrid.Cell(cursor.X, cursor.Y)];
            GridPoint? predecessor = null;
            int predCost = current;
            foreach ((int dx, int dy) in new (int, int)[] { (0, -1), (-1, 0), (1, 0), (0, 1) })
            {
                int x = cursor.X + dx;
                int y = cursor.Y + dy;
                if (!BattlefieldGrid.InField(x, y))
                    continue;
                int cost = costs[BattlefieldGrid.Cell(x, y)];
                // Squares marked 255 are skipped. A tie never replaces an earlier pick, so the
                // neighbour order up, left, right, down settles ties.
                if (cost == NoCell || cost >= predCost)
                    continue;
                predecessor = new GridPoint(x, y);
                predCost = cost;
            }
            if (predecessor is not GridPoint pred)
                return new[] { from, to };   // a tie jump — no trace to walk back
            cursor = pred;
            walk.Add(cursor);
        }

        walk.Reverse();
        return walk.ToArray();
    }

    /// <summary>
    /// Plays the pending AI turn and, unless the battle ended, finishes it and runs on.
    /// </summary>
    public void AiTurn()
    {
        if (Phase != BattlePhase.AwaitingAi)
            throw new InvalidOperationException($"no AI turn is pending (phase {Phase})");
        int actor = CurrentActor;
        PlayAiTurn(actor);
        if (Phase == BattlePhase.Finished)
            return;
        EndTurn(actor);
        Advance();
    }

    /// <summary>
    /// <c>ProcessCurrentTurnAI</c>: a turn whose combatant cannot act commits no move, lets the
    /// policy make its pick for the incapacitated (<see cref="IAiTurnPolicy.RunsWhenIncapacitated"/>)
    /// and is announced as skipped. Everyone else's turn plays the policy's decision.
    /// </summary>
    internal void PlayAiTurn(int actor)
    {
        Combatant c = Find(actor);
        TurnAction action;
        bool byPolicy = false;
        GridPoint? movedFrom = null;
        if (CannotAct(c))
        {
            if (Options.Ai is { RunsWhenIncapacitated: true })
                Options.Ai.DecideForIncapacitated(State, actor, Data, Options.ClassPriority);
            Events.Add(new TurnSkipped(actor, SkipReason.CannotAct));
            return;
        }
        else if (Options.Ai is { } policy)
        {
            var from = new GridPoint(c.X, c.Y);
            movedFrom = from;
            action = policy.Decide(State, actor, Data, Options.ClassPriority);
        }
        // Bit 2 of the activation is BATTLE_PARAMETER_AI_MUDDLED.
        else if (IsEnemy(actor) && c.Status.Muddle == 0 && (c.Activation & StatusMuddleAiBit) == 0
            && Options.Enemies == EnemyPolicy.StayUntilAiPorted)
        {
            action = new StayAction(new GridPoint(c.X, c.Y));
            byPolicy = true;
        }
        else
        {
            throw new NotSupportedException(
                $"the turn of AI-controlled combatant {actor} needs the ported AI (tasks 1b-05 targeting, "
                + $"1b-06 attack, 1b-07 heal and support, 1b-08 movement; a muddled combatant also needs "
                + $"DetermineMuddledBattleaction, 1b-06)");
        }

        ApplyAction(actor, action, byPolicy, movedFrom);
    }

    /// <summary>
    /// Plays the player's decision and, unless the battle ended, finishes the turn
    /// (<c>EndOfAction</c>).
    /// </summary>
    void Execute(int actor, TurnAction action, bool byPolicy)
    {
        ApplyAction(actor, action, byPolicy, movedFrom: null);
        if (Phase == BattlePhase.Finished)
            return;
        EndTurn(actor);
        Advance();
    }

    /// <summary>
    /// Commits the move, then plays the turn's action.
    /// </summary>
    /// <remarks>
    /// <c>movedFrom</c> is set by the AI's turn alone: the policy has already moved the
    /// combatant, so its walk is read back from the move string. Otherwise the combatant is
    /// placed on the action's destination.
    /// </remarks>
    void ApplyAction(int actor, TurnAction action, bool byPolicy, GridPoint? movedFrom)
    {
        Combatant c = Find(actor);
        var from = new GridPoint(c.X, c.Y);
        // The policy has already moved the combatant, so the recorded walk is replayed from the
        // move string and the position is not written again.
        if (movedFrom is GridPoint origin && origin != from)
        {
            if (action.Destination != from)
                throw new InvalidOperationException(
                    $"the AI policy decided on {action.Destination} but left combatant {actor} on {from}");
            Events.Add(new Moved(actor, origin, from));
            Paths.Add(new MovePath(actor, WalkMoveString(origin, State.Scratch.MoveString)));
        }
        else if (action.Destination != from)
        {
            // A player's move simply places the combatant. Attack, spell and item ranges below are
            // then built from the new square.
            c.X = action.Destination.X;
            c.Y = action.Destination.Y;
            Events.Add(new Moved(actor, from, action.Destination));
        }

        switch (action)
        {
            case StayAction:
                Events.Add(new Waited(actor, byPolicy));
                break;
            case AttackAction attack:
                Attack(actor, attack.Target);
                break;
            case AiDecidedAction:
                AiAction(actor);
                break;
            case CastSpellAction cast:
                CastSpell(actor, cast);
                break;
            case GiveItemAction give:
                GiveItem(actor, give);
                break;
            case UseItemAction use:
                UseItem(actor, use);
                break;
            default:
                throw new NotSupportedException($"turn action {action.GetType().Name}");
        }
    }

    /// <summary>
    /// The squares the recorded walk passed over, in order: each move-string byte is one step,
    /// and <c>255</c> ends the string.
    /// </summary>
    static GridPoint[] WalkMoveString(GridPoint from, byte[] moveString)
    {
        var walk = new List<GridPoint> { from };
        GridPoint c = from;
        foreach (byte step in moveString)
        {
            if (step == 255)
                break;
            // The low two bits give the direction: 0 is +X, 1 is -Y, 2 is -X and 3 is +Y. Starting
            // at (5,5), the steps {0, 0, 3, 255} pass (6,5), (7,5) and (7,6).
            c = (step & 3) switch
            {
                0 => c with { X = c.X + 1 },
                1 => c with { Y = c.Y - 1 },
                2 => c with { X = c.X - 1 },
                _ => c with { Y = c.Y + 1 },
            };
            walk.Add(c);
        }

        return walk.ToArray();
    }

    /// <summary>BATTLE_ACTION_DIRECT_PHYSICAL_ATTACK.</summary>
    void Attack(int actor, int target)
    {
        BattlefieldRanges.BuildAttackRangeGrid(State, Data.Battle, actor);
        if (!State.Scratch.Targets.AsSpan().Contains((byte)target))
            throw new ArgumentException(
                $"combatant {target} is not in attack range of combatant {actor} from its destination");
        BattleAction unit = State.Scratch.Action;
        // For an attack, the target goes in the item-or-spell field, and the target field keeps
        // what it held before. AiAction reads the attack target back from that field.
        State.Scratch.Action = new BattleAction(ActionAttack, target, unit.Target, unit.ItemSlot);
        KiwiFlameBreath(actor, target, unit.ItemSlot);
        WriteBattlesceneScript(actor);
    }

    /// <summary>
    /// <c>DetermineAttackBattleAction</c>'s monster roll: a monster of the kiwi class draws one
    /// turn in four and breathes its own flame — <c>SPL_KIWI</c> at a level set by its own
    /// level band — instead of attacking.
    /// </summary>
    void KiwiFlameBreath(int actor, int target, int itemSlot)
    {
        // The draw is made only for the monster class. Other classes leave the random state alone.
        if (Find(actor).Class == ClassMonster
            && Sf2Random.Draw(State, KiwiFlameBreathChance) == 0)
        {
            int level = Find(actor).Level;
            // The band counts the thresholds reached. Level 31 gives 0, level 32 gives 1, level 45
            // gives 2, and level 50 gives 3. Band 3 makes the entry 3 << 6 | 41 = 233.
            int band = (level < KiwiFlameBreathLevel1 ? 0 : 1)
                + (level < KiwiFlameBreathLevel2 ? 0 : 1)
                + (level < KiwiFlameBreathLevel3 ? 0 : 1);
            State.Scratch.Action = new BattleAction(
                ActionCastSpell, band << 6 | SpellKiwi, target, itemSlot);
        }
    }

    void AiAction(int actor)
    {
        if (State.Scratch.Action is { Type: ActionCastSpell, ItemOrSpell: var cast }
            && (cast & SpellEntryMask) == SpellEgress)
        {
            LeaveByEgress(actor);
        }
        else if (State.Scratch.Action is { Type: ActionUseItem, ItemOrSpell: var take }
            && (take & ItemEntryMask) == ItemAngelWing)
        {
            LeaveByAngelWing(actor);
        }
        else
        {
            if (State.Scratch.Action.Type == ActionAttack)
            {
                // The kiwi's innate breath rolls once, ahead of the script.
                BattleAction unit = State.Scratch.Action;
                // The low byte of the item-or-spell field is the attack target, as Attack stores
                // it.
                KiwiFlameBreath(actor, unit.ItemOrSpell & 0xFF, unit.ItemSlot);
            }
            WriteBattlesceneScript(actor);
        }
    }

    /// <summary>
    /// <c>ExitBattle</c> with <c>BATTLE_EXIT_HAS_EGRESSED</c>: the party leaves the battle.
    /// </summary>
    void LeaveByEgress(int actor)
        => Finish(BattleExits.Egress(State, actor, RequireExits(), Data.Battle.Spells, Options.EgressMap));

    /// <summary>
    /// Angel Wing's toss home (<c>BATTLE_EXIT_YES_ANGEL_WING</c>): the party leaves the battle.
    /// </summary>
    void LeaveByAngelWing(int actor)
        => Finish(BattleExits.AngelWing(State, actor, RequireExits(), Data.Items, Options.EgressMap));

    /// <summary>BATTLE_ACTION_CAST_SPELL. A chosen level overrides the slot's own.</summary>
    void CastSpell(int actor, CastSpellAction cast)
    {
        Combatant c = Find(actor);
        int entry = SpellEntryOf(c, cast.SpellSlot, cast.Level);
        // MP is checked before the range, so a spell the actor cannot pay for fails on cost.
        RequireMp(c, entry);
        BuildSpellRange(actor, entry);
        if (!State.Scratch.Targets.AsSpan().Contains((byte)cast.Target))
            throw new ArgumentException(
                $"combatant {cast.Target} is not in range of spell {entry & SpellEntryMask} for combatant {actor} from its destination");
        BattleAction unit = State.Scratch.Action;
        State.Scratch.Action = new BattleAction(ActionCastSpell, entry, cast.Target, unit.ItemSlot);
        // Egress ends the battle instead of playing a scene. The same happens for Angel Wing
        // below.
        if ((entry & SpellEntryMask) == SpellEgress)
            LeaveByEgress(actor);
        else
            WriteBattlesceneScript(actor);
    }

    /// <summary>BATTLE_ACTION_USE_ITEM.</summary>
    void UseItem(int actor, UseItemAction use)
    {
        Combatant c = Find(actor);
        if (use.ItemSlot < 0 || use.ItemSlot >= c.Items.Length)
            throw new ArgumentException(
                $"item slot {use.ItemSlot} is not one of the {c.Items.Length} slots of combatant {actor}");
        ItemSlot slot = c.Items[use.ItemSlot];
        if (slot.Item == NoItem)
            throw new ArgumentException($"item slot {use.ItemSlot} of combatant {actor} is empty");
        int itemWord = ItemEntry.Word(slot);
        if (!IsItemUsableByCombatant(c, itemWord))
            throw new ArgumentException(
                $"item {slot.Item} cannot be used by combatant {actor}: it has no effect");
        BuildItemRange(actor, itemWord);
        // An item with no use spell gets an empty range and is refused here.
        if (State.Scratch.Targets.Length == 0)
            throw new ArgumentException(
                $"item {slot.Item} has no effect from the destination of combatant {actor}: nobody is in range");
        if (!State.Scratch.Targets.AsSpan().Contains((byte)use.Target))
            throw new ArgumentException(
                $"combatant {use.Target} is not in range of item {slot.Item} for combatant {actor} from its destination");

        State.Scratch.Action = new BattleAction(ActionUseItem, itemWord, use.Target, use.ItemSlot);
        if ((itemWord & ItemEntryMask) == ItemAngelWing)
            LeaveByAngelWing(actor);
        else
            WriteBattlesceneScript(actor);
    }

    /// <summary>
    /// A slot's spell at a chosen level (one to its known level).
    /// </summary>
    internal static int SpellEntryOf(Combatant c, int slot, int? level = null)
    {
        if (slot < 0 || slot >= c.Spells.Length)
            throw new ArgumentException(
                $"spell slot {slot} is not one of the {c.Spells.Length} slots of combatant {c.Index}");
        SpellSlot s = c.Spells[slot];
        if (s.Spell == NoSpell)
            throw new ArgumentException($"spell slot {slot} of combatant {c.Index} is empty");
        int chosen = level ?? s.Level;
        // With no level given, the highest known level is used. A chosen level must lie from 1 to
        // the known level.
        if (chosen < 1 || chosen > s.Level)
            throw new ArgumentException(
                $"spell slot {slot} of combatant {c.Index} is known up to level {s.Level}: level {chosen} cannot be chosen");
        // The low six bits are the spell, and the two above hold the level minus one. Spell 10 at
        // level 3 gives 10 | 2 << 6 = 138.
        return s.Spell | (chosen - 1) << 6;
    }

    /// <summary>
    /// Whether the combatant's MP covers the entry's cost — the ROM's signed compare
    /// (<c>CheckForSufficientPP</c>).
    /// </summary>
    internal bool CanPay(Combatant c, int entry)
        => unchecked((short)(c.Mp - Data.Battle.Spells.Find(new SpellEntry((byte)entry)).MpCost)) >= 0;

    void RequireMp(Combatant c, int entry)
    {
        if (!CanPay(c, entry))
            throw new ArgumentException(
                $"combatant {c.Index} needs {Data.Battle.Spells.Find(new SpellEntry((byte)entry)).MpCost} MP for spell {entry & SpellEntryMask} and has {c.Mp}");
    }

    /// <summary>
    /// The targets list's order over a spell's radius (<c>PopulateTargetsListFor*</c> +
    /// <c>SortTargets</c>).
    /// </summary>
    internal IReadOnlyList<int> AffectedBySpell(int target, int entry)
    {
        ActionTargets.PopulateTargetsListForSpell(State, TargetsData, target, entry);
        ActionTargets.SortTargets(State);
        return State.Scratch.Targets.Select(t => (int)t).ToArray();
    }

    /// <summary>
    /// The targets list's order over an item's radius, for the item screen
    /// (<c>PopulateTargetsListFor*</c> + <c>SortTargets</c>).
    /// </summary>
    internal IReadOnlyList<int> AffectedByItem(int target, int itemWord)
    {
        ActionTargets.PopulateTargetsListForItemUse(State, TargetsData, target, itemWord);
        ActionTargets.SortTargets(State);
        return State.Scratch.Targets.Select(t => (int)t).ToArray();
    }

    /// <summary>A spell's selectable targets from the actor's battleground square.</summary>
    internal void BuildSpellRange(int actor, int entry)
        => BattlefieldRanges.BuildSpellRangeGrid(State, Data.Battle, actor, entry);

    /// <summary>
    /// An item's selectable targets from the actor's battleground square. An item with no spell
    /// has no targets.
    /// </summary>
    internal void BuildItemRange(int actor, int itemWord)
    {
        int use = Data.Items[itemWord & ItemEntryMask].UseSpell.Raw;
        if ((use & SpellEntryMask) == NoSpell)
            State.Scratch.Targets = Array.Empty<byte>();
        else
            BuildSpellRange(actor, use);
    }

    /// <summary>
    /// Any item but a weapon or ring is usable; a weapon or ring only by a class that can equip
    /// it and only when it has a use spell.
    /// </summary>
    internal bool IsItemUsableByCombatant(Combatant c, int itemWord)
    {
        ItemDefinition item = Data.Items[itemWord & ItemEntryMask];
        if (!item.IsWeapon && !item.IsRing)
            return true;
        int classNo = c.Class
            ?? throw new NotSupportedException(
                $"combatant {c.Index} has no class: only allies use items from the menu");
        return classNo < 32
            && item.IsEquippableBy(classNo)
            && item.UseSpell.Raw != 255;
    }

    /// <summary>Give: the item changes hands.</summary>
    void GiveItem(int actor, GiveItemAction give)
    {
        GiveResult result = ItemMenuActions.Give(
            State, Data.Battle, actor, give.ItemSlot, give.Target, give.TradeSlot);
        Events.Add(new ItemGiven(actor, give.Target, result.GivenItem, result.TakenItem));
    }

    /// <summary>
    /// STATE_EXAMINE_CHARACTER's equip action for the current actor's decision; the event carries
    /// the item left in the equipped slot.
    /// </summary>
    public void PlayerEquip(EquipKind kind, int? slot)
    {
        RequireDecision();
        int actor = CurrentActor;
        EquipResult result = ItemMenuActions.Equip(State, Data.Items, actor, kind, slot);
        Combatant c = Find(actor);
        int left = ItemMenuActions.EquippedSlot(c, Data.Items, kind);
        Events.Add(new ItemEquipped(actor, kind, result, left >= 0 ? c.Items[left].Item : null));
        RebuildMovementRange(actor);
    }

    /// <summary>
    /// STATE_EXAMINE_CHARACTER's discard for the current actor's decision.
    /// </summary>
    public void PlayerDrop(int slot)
    {
        RequireDecision();
        int actor = CurrentActor;
        ItemSlot[] items = Find(actor).Items;
        if (slot < 0 || slot >= 4)
            throw new ArgumentException($"item slot {slot} is not one of the 4 slots");
        int dropped = items[slot].Item;
        bool severed = ItemMenuActions.Drop(State, Data.Items, actor, slot);
        Events.Add(new ItemDiscarded(actor, dropped, severed));
        RebuildMovementRange(actor);
    }

    /// <summary>
    /// Plays one battle-menu action of a combatant without finishing the turn.
    /// </summary>
    internal void PlayChoice(int actor, TurnAction action)
        => ApplyAction(actor, action, byPolicy: false, movedFrom: null);

    void RequireDecision()
    {
        if (Phase != BattlePhase.AwaitingPlayer)
            throw new InvalidOperationException($"no player decision is pending (phase {Phase})");
    }

    void RebuildMovementRange(int actor)
    {
        BattlefieldMovement.BuildMovementRangeGrid(State, actor, Data.LandEffects);
        Walkable = MovableCells();
        Destinations = ReachableCells(actor);
    }

    SpellTables Tables => new(Data.Physical, Data.Battle);

    ActionTargetsData TargetsData => new(
        Data.Items,
        Data.Battle.Spells,
        Data.Lasers ?? new LaserFacingData(ImmutableArray<int>.Empty, ImmutableArray<ImmutableArray<byte>>.Empty));

    /// <summary>
    /// Writes the battlescene of the current action and plays it back: the targets, the
    /// inaction of a cursed, stunned or silenced actor, each target's effect and drop, the
    /// second attack, the counterattack and any explosion that follows, then the rewards.
    /// </summary>
    internal void WriteBattlesceneScript(int actor)
    {
        BattleScratch scene = State.Scratch;
        int type = scene.Action.Type;
        if (type is not (ActionAttack or ActionCastSpell or ActionUseItem
            or ActionBurstRock or ActionMuddled or ActionPrismLaser))
            throw new NotSupportedException(
                $"battle action type {type}: the session performs attacks, spells, items, Burst Rock explosions, muddled turns and the Prism Laser");
        if (type == ActionPrismLaser && Data.Lasers is null)
            throw new NotSupportedException("the Prism Laser needs the laser facing data (BattleSessionData.Lasers)");

        // The HP table is taken before targeting or any effect runs. RestoreHitPoints rolls back
        // to this snapshot.
        var frame = new BattlesceneFrame { CombatantHp = HitPointTable(), Unnamed = new byte[7] };
        State.Battlescene = frame;
        _script.Clear();
        _sink.Clear();
        scene.BattlesceneActors[ActorSlot] = (byte)actor;
        scene.BattlesceneActors[ActorCopySlot] = (byte)actor;
        scene.BattlesceneExp = 0;
        scene.BattlesceneGold = 0;
        scene.BattlesceneAttackType = 0;
        // This is read before DetermineTargetsByAction replaces the list, because a muddled turn
        // with no new targets falls back to it.
        int? previousTarget = scene.Targets.Length == 0 ? null : scene.Targets[0];
        ActionTargets.DetermineTargetsByAction(State, TargetsData, actor);

        int target;
        if (scene.Targets.Length != 0)
            target = scene.Targets[0];
        else if (type == ActionMuddled)
            target = previousTarget
                ?? throw new NotSupportedException(
                    "a muddled turn with an empty targets list: the ROM reads TARGETS_LIST[0], which holds whatever an earlier routine left there");
        else if ((type is ActionBurstRock or ActionPrismLaser) && IsEnemy(actor))
            target = NoCombatant;
        else
            throw new NotSupportedException("the action has no target: the ROM would read a stale entry of the targets list");

        InitializeBattlesceneProperties(frame, actor, target);
        ActionTargets.DetermineIneffectiveAttack(State, Data.Physical, actor, target);
        InitializeActors(frame, actor, target);

        bool lost = false;
        // Curse is checked first. If both rolls came up, the turn is reported as cursed.
        if (frame.CurseInaction != 0)
        {
            Events.Add(new ActionLost(actor, InactionReason.Cursed));
            lost = true;
        }
        else if (frame.StunInaction != 0)
        {
            Events.Add(new ActionLost(actor, InactionReason.Stunned));
            lost = true;
        }

        while (!lost)
        {
            AnnounceAction(actor);
            PerformAnimation(frame, actor);
            // The silence check comes after the animation is written, so the scene still shows the
            // attempt.
            if (frame.SilencedActor != 0)
            {
                Events.Add(new ActionLost(actor, InactionReason.Silenced));
                lost = true;
                break;
            }

            // The loop runs over a copy, so it walks the list as it stood when the action began.
            byte[] targets = scene.Targets.ToArray();
            if (targets.Length == 0)
                break;
            for (int i = 0; i < targets.Length; i++)
            {
                // The per-hit flags are cleared for every target. The special critical and the
                // ineffective toggle carry across targets, and only the second attack and the
                // counterattack clear them.
                ResetStep(frame, specialCritical: false, ineffective: false);
                SwitchTargets(frame, targets[i]);
                // The counter falls to 0 at the last target. The second attack and the
                // counterattack pass AfterTargetLoop instead.
                ApplyToTarget(frame, actor, targets[i], targets.Length - 1 - i, AttackKind.First);
                Drop(actor, targets[i]);
            }

            // IdleAlly is where PlayBack brings back an ally hidden by an invocation. It is
            // written only for a living ally actor.
            if (!IsEnemy(actor) && Find(actor).Hp != 0)
                _script.Add(new IdleAlly());
            BreakUsedItem(actor);
            // The second attack and the counterattack both involve the first target of the list.
            int first = scene.Targets[0];

            PhysicalAttack.ValidateDoubleAttack(State);
            if (frame.DoubleAttack != 0)
            {
                scene.BattlesceneAttackType = AttackTypeSecond;
                ResetStep(frame, specialCritical: true, ineffective: false);
                SwitchTargets(frame, actor);
                PerformAnimation(frame, actor);
                SwitchTargets(frame, first);
                ApplyToTarget(frame, actor, first, AfterTargetLoop, AttackKind.Second);
                Drop(actor, first);
            }

            PhysicalAttack.ValidateCounterAttack(State, Data.Physical, first, actor);
            if (frame.CounterAttack != 0)
            {
                scene.BattlesceneAttackType = AttackTypeCounter;
                ResetStep(frame, specialCritical: true, ineffective: true);
                SwitchTargets(frame, first);
                PerformAnimation(frame, first);
                SwitchTargets(frame, actor);
                ApplyToTarget(frame, first, actor, AfterTargetLoop, AttackKind.Counter);
                Drop(first, actor);
            }

            if (frame.Explode == 0)
                break;
            frame.Explode = 0;
            // An explosion turns the loop into a Burst Rock action by the exploding combatant. Its
            // targets are recomputed, and the next pass announces, animates and applies it like
            // any other action. Chains repeat until no one explodes.
            scene.Action = scene.Action with { Type = ActionBurstRock };
            // Only the acting slot follows the exploder. The copy slot still holds the combatant
            // who began the action, so ScriptEnd brings that one back on stage and rewards it.
            scene.BattlesceneActors[ActorSlot] = (byte)frame.ExplodingActor;
            actor = frame.ExplodingActor & 0xFF;
            ActionTargets.DetermineTargetsByAction(State, TargetsData, actor);
        }

        ScriptEnd(frame, lost);
        // The writing pass changed hit points while it worked out each step. They are put back
        // from the table taken at the start, so PlayBack's reactions are the only HP changes and
        // nothing is counted twice. Only HP is restored this way.
        RestoreHitPoints(frame);
        State.Battlescene = null;
        Events.Add(new SoundCommandPlayed(BattleSounds.BattlesceneFadeOut()));
        // After an explosion, actor here is the last exploding combatant.
        Events.Add(new SoundCommandPlayed(
            BattleSounds.BattlesceneStart(IsEnemy(actor), Find(actor).Class, Find(actor).EnemyType)));
        PlayBack();
        Events.Add(new SoundCommandPlayed(BattleSounds.BattlesceneFadeOut()));
        AfterBattlescene();
    }

    void AnnounceAction(int actor)
    {
        BattleAction action = State.Scratch.Action;
        switch (action.Type)
        {
            case ActionCastSpell:
            {
                var spell = new SpellEntry((byte)action.ItemOrSpell);
                Events.Add(new SpellCast(actor, spell.Index, spell.Level, Data.Battle.Spells.Find(spell).MpCost));
                break;
            }
            case ActionUseItem:
                Events.Add(new ItemUsed(actor, action.ItemOrSpell & ItemEntryMask));
                break;
            case ActionBurstRock:
                Events.Add(new Exploded(actor));
                break;
            case ActionMuddled:
                // The drawn value is not used here.
                Sf2Random.Draw(State, MuddledLineChance);
                Events.Add(new ActionLost(actor, InactionReason.Muddled));
                break;
            case ActionPrismLaser:
                Events.Add(new LaserFired(actor));
                break;
        }
    }

    /// <summary>
    /// The performer's part of the action: a spell's MP cost, the spell or item animation, the
    /// special critical roll of an attack and the exploder's death.
    /// </summary>
    void PerformAnimation(BattlesceneFrame frame, int performer)
    {
        BattleAction action = State.Scratch.Action;
        Combatant c = Find(performer);
        if (action.Type == ActionCastSpell)
        {
            int cost = Data.Battle.Spells.Find(new SpellEntry((byte)action.ItemOrSpell)).MpCost;
            // The MP cost is written as a reaction on the caster, so it is paid when the script
            // plays back. It is written before the silence check, so a silenced caster still pays.
            _script.Add(new React(new ScriptReaction(performer, 0, -cost, PhysicalAttack.EncodeStatus(c.Status), 0)));
        }

        if (action.Type is ActionCastSpell or ActionUseItem)
            _script.Add(new Animate(IsEnemy(performer), IsInvocation(frame)));

        if (action.Type == ActionAttack)
        {
            int classOrPower = c.Class
                ?? c.SpellPower
                ?? throw new NotSupportedException($"combatant {performer} has neither a class nor a spell power");
            // The class test comes first, so the special-critical draw is made only for the two
            // classes. A combatant with no class is tested by its spell power instead.
            if (classOrPower is ClassMmnk or ClassRbt && Sf2Random.Draw(State, SpecialCriticalChance) == 0)
                frame.SpecialCritical = -1;
        }

        if (action.Type == ActionBurstRock)
        {
            // short.MinValue marks the exploder's own death. PlayBack plays no reaction sound for
            // it and adds the exploder to the dead list whatever its HP. Hp is zeroed here as
            // well, so SwitchTargets and the checks later in this pass already treat the exploder
            // as gone.
            _script.Add(new React(new ScriptReaction(performer, short.MinValue, 0, PhysicalAttack.EncodeStatus(c.Status), 1)));
            c.Hp = 0;
        }
    }

    /// <summary>Whether the action's animation is one of the invocations (Dao to Atlas).</summary>
    bool IsInvocation(BattlesceneFrame frame)
    {
        BattleAction action = State.Scratch.Action;
        int animation = 0;
        if (action.Type == ActionCastSpell)
        {
            // A silenced caster's spell never counts as an invocation.
            if (frame.SilencedActor == 0)
                animation = Data.Battle.Spells.Find(new SpellEntry((byte)action.ItemOrSpell)).Animation;
        }
        else
        {
            ItemDefinition item = Data.Items[action.ItemOrSpell & ItemEntryMask];
            // A weapon or ring takes its animation from its use spell. Any other item leaves 0,
            // which is never an invocation.
            if ((item.IsWeapon || item.IsRing) && item.UseSpell.Raw != 255)
                animation = Data.Battle.Spells.Find(item.UseSpell).Animation;
        }

        int index = animation & SpellAnimationMaskIndex;
        // Only the low five bits pick the animation. 49 & 31 = 17 counts as an invocation.
        return index >= SpellAnimationDao && index <= SpellAnimationAtlas;
    }

    void RestoreHitPoints(BattlesceneFrame frame)
    {
        for (int i = 0; i < AllyCount; i++)
            Find(i).Hp = frame.CombatantHp[i];
        for (int i = 0; i < EnemyCount; i++)
            Find(EnemyFirst + i).Hp = frame.CombatantHp[AllyCount + i];
    }

    /// <summary>
    /// Replays the written script onto the combatants shown on each side: reactions land on the
    /// shown combatant, whoever dies leaves the scene, and the experience goes to the shown ally.
    /// </summary>
    void PlayBack()
    {
        byte[] actors = State.Scratch.BattlesceneActors;
        int ally = actors[0] != NoCombatant ? actors[0] : -1;
        int enemy = actors[2] != NoCombatant ? actors[2] : -1;
        int hiddenAlly = -1;
        bool hidden = false;
        foreach (ScriptStep step in _script)
        {
            switch (step)
            {
                case Animate animate:
                    // An invocation hides the shown ally until the next IdleAlly step. Reactions
                    // on the ally side are dropped meanwhile.
                    if ((animate.EnemyActor ? enemy : ally) < 0 || !animate.Invocation)
                        break;
                    hiddenAlly = ally;
                    ally = -1;
                    hidden = true;
                    break;
                case IdleAlly:
                    if (!hidden)
                        break;
                    ally = hiddenAlly;
                    hidden = false;
                    break;
                case Show show:
                    if (show.Enemy)
                        enemy = show.Who;
                    else
                        ally = show.Who;
                    break;
                case React react:
                {
                    bool isEnemy = IsEnemy(react.Reaction.Combatant);
                    int who = isEnemy ? enemy : ally;
                    if (who < 0)
                        break;
                    if (react.Reaction.HpChange != short.MinValue
                        && BattleSounds.Reaction(react.Reaction.Flags, isEnemy) is { } sound)
                        Events.Add(new SoundCommandPlayed(sound));
                    ApplyReaction(who, react.Reaction);
                    // Flags 1 marks a reaction that can kill. When the combatant dies, its side is
                    // cleared, so later reactions on that side land on nobody.
                    if (react.Reaction.Flags == 1
                        && (react.Reaction.HpChange == short.MinValue || Find(who).Hp == 0))
                    {
                        AddToDeadList(who);
                        if (isEnemy)
                            enemy = -1;
                        else
                            ally = -1;
                    }
                    break;
                }
                case GiveExpStep give:
                    // Experience goes only to the ally shown at that point. If none is shown, the
                    // grant is not applied.
                    if (ally >= 0)
                        GiveExp(ally, give.Exp, give.Gold);
                    break;
            }
        }

        _script.Clear();
    }

    void ApplyReaction(int who, ScriptReaction r)
    {
        Combatant c = Find(who);
        if (r.HpChange >= 0)
            c.Hp = DerivedStats.IncreaseAndClampWord(c.Hp, r.HpChange, c.HpMax);
        else
            PhysicalAttack.DecreaseCurrentHp(c, (ushort)(-r.HpChange));
        if (r.MpChange >= 0)
            c.Mp = DerivedStats.IncreaseAndClampByte(c.Mp, r.MpChange, c.MpMax);
        else
            c.Mp = DerivedStats.DecreaseAndClampByte(c.Mp, -r.MpChange, c.MpMax);
        c.Status = DecodeStatus(r.Status);
        DerivedStats.UpdateCombatantStats(State, who, Data.Items);
    }

    void AfterBattlescene() => LeaderDeathPositions.Apply(State);

    /// <summary>
    /// Brings a living combatant on stage on its side; a ranged attack or an explosion with the
    /// other side shown clears the other side first.
    /// </summary>
    void SwitchTargets(BattlesceneFrame frame, int who)
    {
        // Live HP is read here, so a combatant killed earlier in the writing pass is not brought
        // on stage.
        if (Find(who).Hp == 0)
            return;
        byte[] actors = State.Scratch.BattlesceneActors;
        bool explosive = State.Scratch.Action.Type is ActionBurstRock or ActionPrismLaser;
        if (!IsEnemy(who))
        {
            if (actors[LastAlly] == who)
                return;
            actors[LastAlly] = (byte)who;
            // A ranged attack, or an explosion while the other side is shown, clears the other
            // side before the newcomer appears.
            if (frame.RangedAttack != 0 || (actors[LastEnemy] != NoCombatant && explosive))
            {
                _script.Add(new Show(true, -1));
                _script.Add(new Show(false, who));
                actors[LastEnemy] = NoCombatant;
            }
            else
            {
                _script.Add(new Show(false, who));
            }
        }
        else
        {
            if (actors[LastEnemy] == who)
                return;
            actors[LastEnemy] = (byte)who;
            if (frame.RangedAttack != 0 || (actors[LastAlly] != NoCombatant && explosive))
            {
                _script.Add(new Show(false, -1));
                _script.Add(new Show(true, who));
                actors[LastAlly] = NoCombatant;
            }
            else
            {
                _script.Add(new Show(true, who));
            }
        }
    }

    int[] HitPointTable()
    {
        int[] hp = new int[AllyCount + EnemyCount];
        for (int i = 0; i < AllyCount; i++)
            hp[i] = Find(i).Hp;
        for (int i = 0; i < EnemyCount; i++)
            hp[AllyCount + i] = Find(EnemyFirst + i).Hp;
        return hp;
    }

    void InitializeBattlesceneProperties(BattlesceneFrame frame, int actor, int target)
    {
        Combatant c = Find(actor);
        BattleAction action = State.Scratch.Action;
        if (action.Type is not (ActionBurstRock or ActionPrismLaser))
        {
            if (c.Status.Muddle2)
                frame.MuddledActor = -1;
            else
                frame.TargetIsOnSameSide = ((actor ^ target) & EnemyFirst) == 0 ? -1 : 0;
        }

        switch (action.Type)
        {
            case ActionAttack:
            {
                int distance = PhysicalAttack.Distance(State, actor, target);
                // As a ushort, a negative distance is large and counts as ranged. A muddled
                // actor's attack is never marked ranged.
                if ((ushort)distance >= 2 && frame.MuddledActor == 0)
                    frame.RangedAttack = -1;
                if (c.Status.Curse)
                    frame.CurseInaction = Sf2Random.Draw(State, InactionChanceCurse) == 0 ? -1 : 0;
                if (c.Status.Stun)
                    frame.StunInaction = Sf2Random.Draw(State, InactionChanceStun) == 0 ? -1 : 0;
                break;
            }
            case ActionCastSpell:
            {
                var spell = new SpellEntry((byte)action.ItemOrSpell);
                State.Scratch.BattlesceneSpellIndex = spell.Index;
                // The spell level is stored counting from zero.
                State.Scratch.BattlesceneSpellLevel = spell.Level - 1;
                // Properties are looked up by the spell index alone, at the first level.
                SpellDefinition definition = Data.Battle.Spells.Find(new SpellEntry((byte)spell.Index));
                if (definition.Properties.AffectedBySilence && c.Status.Silence != 0)
                    frame.SilencedActor = -1;
                break;
            }
            case ActionUseItem:
                State.Scratch.BattlesceneItem = action.ItemOrSpell;
                break;
        }
    }

    void InitializeActors(BattlesceneFrame frame, int actor, int target)
    {
        int ally = NoCombatant;
        int enemy = NoCombatant;
        int type = State.Scratch.Action.Type;
        if (!IsEnemy(actor))
        {
            ally = actor;
            // A ranged attack starts with only the attacker's side shown. The target comes on
            // through SwitchTargets.
            if (IsEnemy(target) && frame.RangedAttack == 0)
                enemy = target;
            if (type == ActionBurstRock)
                enemy = NoCombatant;
        }
        else
        {
            enemy = actor;
            if (!IsEnemy(target) && frame.RangedAttack == 0)
                ally = target;
            if (type is ActionBurstRock or ActionPrismLaser)
                ally = NoCombatant;
        }

        byte[] actors = State.Scratch.BattlesceneActors;
        // Slots 0 and 2 are the combatants shown at the start. Slots 1 and 3 track the last one
        // shown on each side.
        actors[0] = actors[LastAlly] = (byte)ally;
        actors[2] = actors[LastEnemy] = (byte)enemy;
    }

    /// <summary>
    /// Applies the action to one target, writes its reactions into the script and reports the
    /// attack or the spell effect.
    /// </summary>
    void ApplyToTarget(BattlesceneFrame frame, int attacker, int target, int targetCounter, AttackKind kind)
    {
        Combatant a = Find(attacker);
        Combatant t = Find(target);
        int attackerHp = a.Hp;
        int targetHp = t.Hp;
        int targetLevel = t.Level;
        StatusEffects statusBefore = t.Status;
        StatSnapshot statsBefore = StatSnapshot.Of(t);
        _sink.Clear();
        ActionEffect.Apply(State, Tables, attacker, target, targetCounter, _sink);
        ScriptReaction[] written = _sink.ToArray();
        foreach (ScriptReaction r in written)
            _script.Add(new React(r));
        _sink.Clear();

        int type = State.Scratch.Action.Type;
        if (type is ActionAttack or ActionBurstRock or ActionPrismLaser)
        {
            // The inflicted status is the last status-only reaction on the target, meaning flags 0
            // with no HP or MP change.
            StatusEffects inflicted = written
                .Where(r => r.Combatant == target && r.Flags == 0 && r.HpChange == 0 && r.MpChange == 0)
                .Select(r => DecodeStatus(r.Status))
                .LastOrDefault();
            // An ailment is reported only when the frame marks one as inflicted.
            CriticalAilment? ailment = frame.InflictAilment == 0 ? null : PhysicalAttack.InflictedAilment(a);
            int mpDrained = written
                .Where(r => r.Combatant == target && r.MpChange < 0)
                .Sum(r => -r.MpChange);
            AttackKind shown = type switch
            {
                ActionBurstRock => AttackKind.Explosion,
                ActionPrismLaser => AttackKind.Laser,
                _ => kind,
            };
            Events.Add(new Attacked(attacker, target, shown, frame.Dodge != 0, targetHp - t.Hp,
                frame.CriticalHit != 0, frame.Cutoff != 0, targetHp > 0 && t.Hp == 0, inflicted,
                DealtBy(written, target), ailment, mpDrained));
            // A change to the attacker's HP during its own attack is reported as curse damage.
            if (a.Hp != attackerHp && type == ActionAttack)
                Events.Add(new CurseDamage(attacker, attackerHp - a.Hp, attackerHp > 0 && a.Hp == 0));
        }
        else
        {
            ScriptReaction[] onTarget = written.Where(r => r.Combatant == target).ToArray();
            int healed = onTarget.Where(r => r.HpChange > 0).Sum(r => r.HpChange);
            int mpChange = onTarget.Sum(r => r.MpChange);
            // A dodged effect leaves the target's status as it was.
            StatusEffects statusAfter = onTarget.Length == 0 || frame.Dodge != 0
                ? t.Status
                : DecodeStatus(onTarget[^1].Status);
            Events.Add(new SpellEffect(attacker, target, State.Scratch.BattlesceneSpellIndex,
                frame.Dodge != 0, frame.CriticalHit != 0, Math.Max(0, targetHp - t.Hp), healed, mpChange,
                statusBefore, statusAfter, StatSnapshot.Of(t).Minus(statsBefore), frame.TargetDies != 0,
                DealtBy(written, target)));
            if (t.Level != targetLevel)
            {
                byte[] result = State.Scratch.LevelUpResult;
                // An effect may raise the target's level. It is reported only when a level-up
                // result is present.
                if (result is { Length: >= 7 } && result[0] != NoLevelUp)
                    Events.Add(LeveledUpFrom(target, result));
            }
        }
    }

    /// <summary>The damage of the target's killing-capable reaction, or -1.</summary>
    static int DealtBy(ScriptReaction[] written, int target)
    {
        foreach (ScriptReaction r in written)
        {
            if (r.Combatant == target && r.HpChange < 0 && r.Flags == 1)
                return (ushort)(-r.HpChange);
        }

        return -1;
    }

    static LeveledUp LeveledUpFrom(int recipient, byte[] r)
    {
        // r[6] is a spell entry. 0x8A gives spell 10 and level (0x8A >> 6) + 1 = 3.
        int? spell = r[6] != NoLevelUp ? r[6] & SpellEntryMask : null;
        int? spellLevel = r[6] != NoLevelUp ? (r[6] >> 6) + 1 : null;
        return new LeveledUp(recipient, r[0], r[1], r[2], r[3], r[4], r[5], spell, spellLevel);
    }

    static void ResetStep(BattlesceneFrame frame, bool specialCritical, bool ineffective)
    {
        frame.Dodge = 0;
        frame.CriticalHit = 0;
        frame.InflictAilment = 0;
        frame.Cutoff = 0;
        frame.TargetDies = 0;
        if (specialCritical)
            frame.SpecialCritical = 0;
        if (ineffective)
            frame.IneffectiveAttackToggle = 0;
    }

    /// <summary>
    /// Bits 0–3 are on/off flags, and bits 4–15 hold six two-bit counters in order. For example,
    /// 0x31 sets the first flag and puts 3 in the first counter.
    /// </summary>
    static StatusEffects DecodeStatus(int w) => new(
        (w & 1) != 0, (w & 2) != 0, (w & 4) != 0, (w & 8) != 0,
        w >> 4 & 3, w >> 6 & 3, w >> 8 & 3, w >> 10 & 3, w >> 12 & 3, w >> 14 & 3);

    void AddToDeadList(int combatant)
        => State.Scratch.DeadCombatants = [.. State.Scratch.DeadCombatants, (byte)combatant];

    /// <summary>
    /// The used item may break (<c>ItemsAndRewards.BreakUsedItem</c>); a loss is reported.
    /// </summary>
    void BreakUsedItem(int actor)
    {
        int used = State.Scratch.BattlesceneItem & ItemEntryMask;
        if (ItemsAndRewards.BreakUsedItem(State, actor, Data.Items) is { } loss)
            Events.Add(new ItemLost(actor, used, loss));
    }

    /// <summary>
    /// <c>DropEnemyItem</c>: an enemy target may drop an item; the first item that changed is
    /// reported, with the actor when the actor's inventory took it.
    /// </summary>
    void Drop(int actor, int target)
    {
        Combatant? enemy = IsEnemy(target) ? Find(target) : null;
        Combatant dealer = Find(actor);
        int[]? before = enemy?.Items.Select(i => i.Item).ToArray();
        int[] dealerBefore = dealer.Items.Select(i => i.Item).ToArray();
        ItemsAndRewards.DropEnemyItem(State, actor, target, Data.EnemyItemDrops, Data.Items);
        if (enemy is null || before is null)
            return;
        int[] enemyAfter = enemy.Items.Select(i => i.Item).ToArray();
        int item = before.Where((entry, i) => entry != enemyAfter[i]).DefaultIfEmpty(-1).First();
        if (item < 0)
            return;
        // The actor took the drop when its own inventory changed.
        bool taken = !dealer.Items.Select(i => i.Item).SequenceEqual(dealerBefore);
        Events.Add(new ItemDropped(target, item, taken ? actor : -1));
    }

    /// <summary>
    /// <c>ScriptEnd</c>: the actor returns to the stage and, unless the action was lost, the
    /// experience and gold are queued — for an acting ally when it still stands, for an enemy
    /// actor when the counterattacking target still stands.
    /// </summary>
    void ScriptEnd(BattlesceneFrame frame, bool lost)
    {
        BattleScratch scene = State.Scratch;
        int actor = scene.BattlesceneActors[ActorCopySlot];
        scene.BattlesceneActors[ActorSlot] = (byte)actor;
        SwitchTargets(frame, actor);
        bool superiorVictory = false;
        if (!lost)
        {
            if (!IsEnemy(actor))
            {
                // An acting ally is rewarded only while it stands. An enemy actor rewards only
                // after a counterattack, and only when the counterattacking first target still
                // stands.
                superiorVictory = Find(actor).Hp != 0;
            }
            else
            {
                if (scene.BattlesceneAttackType == AttackTypeCounter && scene.Targets.Length == 0)
                    throw new NotSupportedException(
                        "an enemy actor's explosion with nobody in its radius after a counterattack: the end of the script reads the stale first entry of the targets list");
                superiorVictory = scene.BattlesceneAttackType == AttackTypeCounter
                    && Find(scene.Targets[0]).Hp != 0;
            }
        }

        if (!superiorVictory)
            return;
        // Gold is read before GiveExpAndGold runs.
        int gold = scene.BattlesceneGold;
        int exp = ItemsAndRewards.GiveExpAndGold(State, Data.HalvedExpBattles);
        _script.Add(new GiveExpStep(exp, gold));
    }

    /// <summary>
    /// <c>GiveExpAndGold</c>'s recipient: EXP saturates at 200 and reaching 100 levels the
    /// character up through <c>LevelUp</c>, reported as <see cref="LeveledUp"/> after the
    /// level-up sound.
    /// </summary>
    void GiveExp(int recipient, int exp, int gold)
    {
        Combatant who = Find(recipient);
        // The top bit of the grant is masked off, and the total saturates at 200. From 90, a grant
        // of 30 reaches 120 and leaves 20 after the level-up.
        who.Exp = DerivedStats.IncreaseAndClampByte(who.Exp, exp & 0x7FFF, ExpCap);
        Events.Add(new ExpGained(recipient, exp, gold));
        if (who.Exp < ExpToLevel)
            return;
        // Only one level is gained per grant. A capped 200 leaves 100, which waits for the next
        // grant.
        who.Exp -= ExpToLevel;
        ILevelUp levelUp = Options.LevelUp
            ?? throw new NotSupportedException(
                $"combatant {recipient} reached {ExpToLevel} EXP: LevelUp is not ported yet (task 1b-02)");
        levelUp.LevelUp(State, recipient);
        byte[] result = State.Scratch.LevelUpResult;
        if (result.Length < 8 || result[0] == NoLevelUp)
            return;
        Events.Add(new SoundCommandPlayed(BattleSounds.LeveledUp()));
        Events.Add(LeveledUpFrom(recipient, result));
    }

    void Finish(BattleExit exit)
    {
        Outcome = exit.Outcome;
        Exit = exit;
        Phase = BattlePhase.Finished;
        Destinations = Array.Empty<GridPoint>();
        if (BattleSounds.BattleOver(exit.Outcome) is { } ending)
            Events.Add(new SoundCommandPlayed(ending));
        if (exit.Outcome == BattleOutcome.Defeat)
        {
            Events.Add(new DefeatTextStarted());
            Events.Add(new CutsceneEvent(new DialogueShown(DefeatText, Speaker: null, Portrait: 0xFF)));
        }

        Events.Add(new BattleEnded(exit.Outcome, exit));
    }

    /// <summary>
    /// The defeat text (<c>DEFEAT_TEXT</c>).
    /// </summary>
    public const int DefeatText = 363;

    abstract record ScriptStep;

    sealed record Show(bool Enemy, int Who) : ScriptStep;

    sealed record React(ScriptReaction Reaction) : ScriptStep;

    sealed record Animate(bool EnemyActor, bool Invocation) : ScriptStep;

    sealed record IdleAlly : ScriptStep;

    sealed record GiveExpStep(int Exp, int Gold) : ScriptStep;
}
