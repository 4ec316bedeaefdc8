using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Data.Battles;
using SF2.Core.Random;

namespace SF2.Core.Battle.Rules
{
    /// <summary>
    /// The enemy movement AI: the routines in ai/movement.asm and the move-order half of
    /// ai/moveorder.asm.
    /// </summary>
    public static class AiMovement
    {
        /// <summary>
        /// Ring n lists the cells at Manhattan distance n from the centre, starting straight up and
        /// turning through the left side. Carving the first 3 rings frees a diamond of 1 + 4 + 8 =
        /// 13 cells; carving the first 5 frees 41.
        /// </summary>
        private static readonly (int dx, int dy)[][] Rings =
        {
            new[] { (0, 0) },
            new[] { (0, 1), (1, 0), (0, -1), (-1, 0) },
            new[] { (0, -2), (-1, -1), (-2, 0), (-1, 1), (0, 2), (1, 1), (2, 0), (1, -1) },
            new[] { (0, -3), (-1, -2), (-2, -1), (-3, 0), (-2, 1), (-1, 2), (0, 3), (1, 2), (2, 1), (3, 0), (2, -1), (1, -2) },
            new[]
            {
                (0, -4), (-1, -3), (-2, -2), (-3, -1), (-4, 0), (-3, 1), (-2, 2), (-1, 3),
                (0, 4), (1, 3), (2, 2), (3, 1), (4, 0), (3, -1), (2, -2), (1, -3),
            },
        };

        private const int ActionStay = 3;
        private const byte EndOfString = 0xFF;
        private const int MoveStringCapacity = 64;
        private const int OrderMoveToBit = 0x40;
        private const int OrderNone = 0xFF;
        private const int FullBudget = 128;
        private const int EnemiesStart = 128;
        private const int AllyCount = 30;
        private const int EnemyCount = 32;
        private const int KrakenLeg = 10;
        private const int KrakenArm = 59;
        private const int KrakenHead = 87;
        private const int ClassCount = 32;
        private const int ModeBlockNonMovable = 1;
        private const int ModeBlockAndCarve = 2;

        /// <summary>
        /// The d0 that aiCommand_MoveOrder leaves the routine with when the mover stays put.
        /// </summary>
        public const int MoveOrderFailed = 0xFF;

        /// <summary>
        /// Both top bits are set and cleared together; the terrain test of a mover's own cell reads
        /// only bit 7.
        /// </summary>
        private const byte ObstructionBits = 0xC0;
        private const int MapMaxX = 47;
        private const int MapMaxY = 47;
        private const int QuadrantDeadTarget = 255;
        private const int NoRegion = 15;

        /// <summary>
        /// The battlefield position a move order names: a point of the battle's AI point
        /// window, or the combatant whose position it is.
        /// </summary>
        public static AiPosition GetMoveOrderPosition(BattleState state, AiMovementTables tables, int order)
        {
            order &= 0xFF;
            // Bit 6 marks a point order, and the low nibble picks the point, so $43 names point 3.
            // Without bit 6 the byte is a combatant index, and that combatant's position is used.
            if ((order & OrderMoveToBit) != 0)
            {
                // Setup is called for its check, which throws unless the battle is a known one.
                BattleSetup setup = Setup(state, tables);
                AiPoint point = tables.AiPointWindows[state.Battle!.Value][order & NoRegion];
                return new AiPosition(point.X, point.Y);
            }

            Combatant last = BattlefieldGrid.CombatantAt(state, order);
            return new AiPosition(last.X, last.Y);
        }

        /// <summary>
        /// The current battle's setup table; outside a known battle there is none.
        /// </summary>
        private static BattleSetup Setup(BattleState state, AiMovementTables tables)
        {
            if (state.Battle is not { } b || b < 0 || b >= tables.Setups.Length)
                throw new NotSupportedException(
                    $"AI movement outside a battle with a known spriteset (battle {state.Battle?.ToString() ?? "none"})");
            return tables.Setups[b];
        }

        /// <summary>
        /// The two move orders an enemy's EnemyMoveOrder bytes name. An ally's bytes are its
        /// kill counts.
        /// </summary>
        private static (int Primary, int Secondary) MoveOrders(Combatant c)
        {
            if (c.PrimaryOrder is not { } primary || c.SecondaryOrder is not { } secondary)
                throw new NotSupportedException(
                    $"GetMoveOrders of combatant {c.Index}: move orders are an enemy field, an ally's bytes hold its kills");
            return (primary, secondary);
        }

        /// <summary>
        /// The confusion test: both muddle flags set.
        /// </summary>
        private static bool IsConfused(Combatant c) => c.Status.Muddle != 0 && c.Status.Muddle2;

        /// <summary>
        /// A random number below the limit, masked to a byte; a limit of 0, 1 or past $80
        /// yields 0.
        /// </summary>
        internal static int RandomUnder(BattleState state, int limit)
        {
            int count = (limit & 0xFF);
            while (true)
            {
                // A draw is taken before the limit test, so even a limit of 0 or 1 advances the AI
                // random stream by one.
                int draw = Sf2Random.DrawAi(state);
                int difference = (count - 1) & 0xFF;
                // (limit − 1) as a byte is 0 for a limit of 1 and has bit 7 set for 0 and for $81
                // to $FF. A limit of $80 gives $7F and still draws.
                if (difference == 0 || (difference & 0x80) != 0)
                    return 0;
                // Draws at or past the limit are rejected and redrawn, each costing one more draw.
                if (draw < count)
                    return draw;
            }
        }

        /// <summary>
        /// A mover with no path: the EOS move string and the stay-put action (aibattle.asm:1943-1944..1949).
        /// </summary>
        private static void StayPut(BattleState state)
        {
            state.Scratch.MoveString = new byte[] { EndOfString };
            state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
        }

        /// <summary>
        /// An empty move string: only the terminator.
        /// </summary>
        private static void InvalidateMoveString(BattleState state) => state.Scratch.MoveString = new byte[] { EndOfString };

        /// <summary>
        /// The shared setup of a movement run: the mover's cost row, its cell, and a budget
        /// twice its move.
        /// </summary>
        private static (int Range1B, int X, int Y) InitializeMovementArrays(BattleState state, AiMovementTables tables, int combatant)
        {
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant);
            BattlefieldMovement.PopulateMoveCostsTable(state.Scratch.MoveCosts, tables.LandEffects, mover.MoveType);
            // The budget is twice the current move, so a move of 5 gives 10. The scratch cost row
            // is refilled for the mover's movetype, replacing what was there.
            return (mover.Move.Current * 2, mover.X, mover.Y);
        }

        private static void BuildMovementArrays(BattleState state, ReadOnlySpan<byte> moveCosts, int budget, int x, int y) =>
            BattlefieldMovement.BuildMovementArrays(
                state.Scratch.TotalMoveCostGrid, state.Scratch.MovableGrid, state.Scratch.Terrain, moveCosts, budget, x, y);

        /// <summary>
        /// The field movement AI (AiMovement, aibattle5.asm:65-463). It picks a target,
        /// walks the target's cost gradient from the mover's cell, and looks for an attack
        /// position at the walk's end, first at range 0 and then at range 1. On failure the
        /// mover stays put.
        /// </summary>
        /// <remarks>
        /// The mode blocks the map around the mover's move-order destination before target
        /// selection and again before the mover's own movement arrays are built.
        /// </remarks>
        public static void Move(BattleState state, AiMovementTables tables, AttackPositionFinder findAttackPosition, int mover, int mode, ClassPriorityPolicy classPriority = ClassPriorityPolicy.Refuse)
        {
            mover &= 0xFF;
            mode &= 0xFF;
            Combatant moverData = BattlefieldGrid.CombatantAt(state, mover);

            // The block is applied before target selection so that its cost pass sees it. It is
            // cleared before the target-seeded pass and applied again before the mover's own
            // build.
            if (mode == ModeBlockNonMovable)
                BlockNonMovableSpacesAroundDestination(state, tables, mover);
            if (mode == ModeBlockAndCarve)
                BlockAndCarveAroundDestination(state, tables, mover);

            // The target's cell seeds a whole-map build pass whose gradient the mover walks.
            int target = SelectTarget(state, tables, mover, classPriority);
            Combatant targetData = BattlefieldGrid.CombatantAt(state, target);
            // The target-seeded pass must not see the blocking, so the flags are cleared between
            // target selection and the build below.
            ClearAllTemporaryObstructionFlags(state);
            byte[] moveCosts;
            if (BattlefieldGrid.IsEnemy(mover) && moverData.EnemyType is KrakenLeg or KrakenArm or KrakenHead)
                moveCosts = tables.KrakenMoveCosts.Costs.AsSpan().ToArray();
            else
            {
                BattlefieldMovement.PopulateMoveCostsTable(state.Scratch.MoveCosts, tables.LandEffects, moverData.MoveType);
                moveCosts = state.Scratch.MoveCosts;
            }

            BuildMovementArrays(state, moveCosts, FullBudget, targetData.X, targetData.Y);

            // The mover walks 4 cost units down the target's gradient from its own cell. The end
            // of that string is where an attack position is sought.
            BuildMoveString(state, moverData.X, moverData.Y, 4);
            if (state.Scratch.MoveString[0] == EndOfString)
            {
                StayPut(state);
                ClearAllTemporaryObstructionFlags(state);
                return;
            }

            if (mode == ModeBlockNonMovable)
                BlockNonMovableSpacesAroundDestination(state, tables, mover);
            if (mode == ModeBlockAndCarve)
                BlockAndCarveAroundDestination(state, tables, mover);

            // Opponents' cells count as occupied only while the mover's own arrays and the targets
            // array are built. The flag is lifted right after, so later passes see normal
            // occupancy.
            BattlefieldOccupancy.UpdateOccupiedByOpponents(state, mover, true);
            var (budget, strideX, strideY) = InitializeMovementArrays(state, tables, mover);
            // This rebuild replaces the target-seeded cost arrays with ones seeded at the mover.
            // The final BuildMoveStringForAi depends on that seed, so it must stay after this
            // line.
            BuildMovementArrays(state, state.Scratch.MoveCosts, budget, strideX, strideY);
            BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
            BattlefieldOccupancy.UpdateOccupiedByOpponents(state, mover, false);

            AiPosition point = GetMoveStringDestination(state, mover);
            AiPosition? destination = findAttackPosition(state,
                point.X & 0xFF, point.Y & 0xFF, 0, 0);
            if (destination is null)
            {
                point = GetMoveStringDestination(state, mover);
                destination = findAttackPosition(state,
                    point.X & 0xFF, point.Y & 0xFF, 1, 1);
                if (destination is null)
                {
                    StayPut(state);
                    ClearAllTemporaryObstructionFlags(state);
                    return;
                }
            }

            // The path from the mover's own movement arrays to the chosen attack position.
            BuildMoveStringForAi(state, destination.Value.X, destination.Value.Y);
            // Every exit clears the temporary obstruction flags, so no block outlives the call.
            ClearAllTemporaryObstructionFlags(state);
        }

        /// <summary>
        /// The target selection (aibattle5.asm:186-403): the lowest-cost standing opposing
        /// combatant on the whole-map cost array of a full-budget pass from the mover's cell,
        /// ties broken by the class-priority list, which is chosen by the mover's movetype.
        /// A confused mover takes the first combatant of its own side's range.
        /// </summary>
        public static int SelectTarget(BattleState state, AiMovementTables tables, int mover, ClassPriorityPolicy classPriority = ClassPriorityPolicy.Refuse)
        {
            mover &= 0xFF;
            Combatant moverData = BattlefieldGrid.CombatantAt(state, mover);
            // The full-budget pass from the mover's cell runs for a confused mover too, so the
            // scratch arrays are rebuilt either way.
            var (_, strideX, strideY) = InitializeMovementArrays(state, tables, mover);
            BuildMovementArrays(state, state.Scratch.MoveCosts, FullBudget, strideX, strideY);
            BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
            // A confused enemy gets index 128 and a confused ally index 0, the first slot of its
            // own side.
            return IsConfused(moverData) ? (BattlefieldGrid.IsEnemy(mover) ? EnemiesStart : 0)
                : ChooseTarget(state, tables, moverData, classPriority);
        }

        private static int ChooseTarget(BattleState state, AiMovementTables tables, Combatant mover, ClassPriorityPolicy classPriority)
        {
            bool enemyMover = BattlefieldGrid.IsEnemy(mover.Index);
            int opponentStart = enemyMover ? 0 : EnemiesStart;
            int opponentCount = enemyMover ? AllyCount : EnemyCount;
            var standing = new List<byte>();
            for (int i = opponentStart; i < opponentStart + opponentCount; i++)
            {
                Combatant c = BattlefieldGrid.CombatantAt(state, i);
                // Defeated opponents and those with a negative coordinate are not on the field and
                // are left out.
                if (c.Hp == 0 || c.X < 0 || c.Y < 0) continue;
                standing.Add((byte)i);
            }

            // This is written unsorted first, so the targets array is already set if the throw
            // below fires.
            state.Scratch.Targets = standing.ToArray();
            if (standing.Count == 0)
                // The degenerate case: no opposing combatant on the field.
                throw new NotSupportedException(
                    "aiCommand_Move with no opposing combatant on the field: the ROM reads the stale first byte of TARGETS_LIST");

            var costs = new byte[standing.Count];
            for (int i = 0; i < standing.Count; i++)
            {
                Combatant c = BattlefieldGrid.CombatantAt(state, standing[i]);
                // The cell index is row × 48 + column, so (5, 3) is cell 149.
                int cell = c.Y * 48 + (c.X & 0xFF);
                if (cell >= BattlefieldGrid.CellCount)
                    throw new NotSupportedException($"aiCommand_Move cost to combatant {standing[i]} at ({c.X}, {c.Y}): outside the 48x48 grid");
                costs[i] = state.Scratch.TotalMoveCostGrid[cell];
            }

            // This is read before sorting. Bit 7 of the cost of the highest-indexed standing
            // opponent decides whether the class-priority pass runs.
            bool twoTied = (costs[costs.Length - 1] & 0x80) != 0;
            if (standing.Count > 1)
                SortByCost(costs, standing);
            if (standing.Count > 1 & twoTied)
                OrderByClassPriority(state, tables, mover, standing, classPriority);

            state.Scratch.Targets = standing.ToArray();
            return standing[0];
        }

        /// <summary>
        /// The sort of ChooseTarget (aibattle5.asm:224-251): an ascending bubble sort of the
        /// costs, swapping the targets alongside, each pass ending at the last swap and the
        /// sort ending on a pass without one.
        /// </summary>
        private static void SortByCost(byte[] costs, List<byte> targets)
        {
            int last = targets.Count - 2;
            int level = 0;
            // Level starts at 0 so the loop is entered. A pass without a swap leaves it at $FF,
            // which is negative as an sbyte and ends the sort.
            while (unchecked((sbyte)level) >= 0)
            {
                level = 0xFF;
                for (int i = 0; i <= last; i++)
                {
                    // Equal costs never swap, so ties keep ascending index order for the
                    // class-priority pass.
                    if (costs[i + 1] >= costs[i])
                        continue;

                    (costs[i], costs[i + 1]) = (costs[i + 1], costs[i]);
                    (targets[i], targets[i + 1]) = (targets[i + 1], targets[i]);
                    level = i;
                }

                // Pairs past the last swap are already in order, so the next pass stops there. For
                // example, [5, 3, 4] becomes [3, 4, 5] in one pass whose last swap is at 1, and a
                // second pass finds nothing.
                last = level;
            }
        }

        /// <summary>
        /// The tie-breaking reorder of ChooseTarget (aibattle5.asm:254-360): each target's
        /// class (or, lacking one, its SpellPower) is ranked by its place in the mover's
        /// movetype's AttackPriorityClasses list, and an unlisted class gets 32, after every
        /// listed one. One pass then swaps neighbours whose ranks differ by at most 1 and
        /// whose indices differ by at most 3.
        /// </summary>
        public static void OrderByClassPriority(BattleState state, AiMovementTables tables, Combatant mover, List<byte> targets, ClassPriorityPolicy classPriority = ClassPriorityPolicy.Refuse)
        {
            int movetype = mover.MoveType;
            if ((uint)movetype >= (uint)tables.AttackPriorityClasses.Length)
                throw new NotSupportedException(
                    $"pt_AttackPriorityClassesForMovetype has no entry for movetype {movetype}");
            ImmutableArray<byte> classes = tables.AttackPriorityClasses[movetype];
            var priority = new int[targets.Count];
            for (int i = 0; i < targets.Count; i++)
            {
                Combatant c = BattlefieldGrid.CombatantAt(state, targets[i]);
                // A combatant without a class falls back to its SpellPower, and then to 0.
                int monsterClass = c.Class ?? c.SpellPower ?? 0;
                int rank = classes.IndexOf(unchecked((byte)monsterClass));
                if (rank < 0 || rank >= ClassCount)
                {
                    if (classPriority == ClassPriorityPolicy.Refuse)
                        throw new NotSupportedException(
                            $"aiCommand_Move class priority of combatant {targets[i]} (class byte {monsterClass}): not in the movetype's list, so the ROM keeps a stale stack byte");
                    // Under the lenient policy, an unlisted class ranks 32, after every listed
                    // one.
                    priority[i] = ClassCount;
                    continue;
                }

                priority[i] = rank;
            }

            // A single pass over neighbouring pairs.
            for (int i = 0; i + 1 < targets.Count; i++)
            {
                // This is the absolute byte difference of the two ranks. Ranks run 0 to 32, so it
                // fits a signed byte. Equal ranks and ranks one apart both swap, whichever is
                // lower.
                int difference = unchecked((byte)(priority[i] - priority[i + 1]));
                if ((difference & 0x80) != 0)
                    difference = unchecked((byte)-difference);
                if ((sbyte)difference > 1)
                    continue;

                // Indices on one side differ by less than 128, so this is their distance. Targets
                // 130 and 128 differ by 2 and may swap; 128 and 133 may not.
                int targetDifference = unchecked((byte)(targets[i] - targets[i + 1]));
                if ((targetDifference & 0x80) != 0)
                    targetDifference = unchecked((byte)-targetDifference);
                if ((sbyte)targetDifference > CornerCheckGap)
                    continue;

                (priority[i], priority[i + 1]) = (priority[i + 1], priority[i]);
                (targets[i], targets[i + 1]) = (targets[i + 1], targets[i]);
            }
        }

        /// <summary>
        /// The move-order path builder: the mover walks the gradient seeded at the order's
        /// position, and an attack position is sought at the walk's end with ranges 0 to 3.
        /// </summary>
        public static void BuildMoveStringForMoveOrder(BattleState state, AiMovementTables tables,
            AttackPositionFinder findAttackPosition, int combatant, int order)
        {
            combatant &= 0xFF;
            Combatant moverData = BattlefieldGrid.CombatantAt(state, combatant);
            BattlefieldMovement.PopulateMoveCostsTable(state.Scratch.MoveCosts, tables.LandEffects, moverData.MoveType);

            AiPosition destination = GetMoveOrderPosition(state, tables, order);
            BuildMovementArrays(state, state.Scratch.MoveCosts, FullBudget, destination.X, destination.Y);
            // Living allies' cells get bit 7 in the movable byte, so the walk below never steps
            // onto them.
            UpdateMovableGrid(state, set: true);
            BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
            // The budget is twice the mover's move: a move of 5 walks 10 cost units toward the
            // order's position.
            BuildMoveString(state, moverData.X, moverData.Y, moverData.Move.Current * 2);
            if (state.Scratch.MoveString[0] == EndOfString)
                return;

            AiPosition path = GetMoveStringDestination(state, combatant);
            // Allies count as occupied only during the mover's own build.
            BattlefieldOccupancy.UpdateOccupiedByAllies(state, true);
            var (budget, strideX, strideY) = InitializeMovementArrays(state, tables, combatant);
            BuildMovementArrays(state, state.Scratch.MoveCosts, budget, strideX, strideY);
            BattlefieldOccupancy.UpdateOccupiedByAllies(state, false);

            // Ranges widen from 0 to 3, and the first hit wins; if none hits, the string is
            // emptied.
            for (int maxRange = 0; maxRange <= 3; maxRange++)
            {
                AiPosition? position = findAttackPosition(
                    state, path.X & 0xFF, path.Y & 0xFF, maxRange, maxRange);
                if (position is AiPosition found)
                {
                    BuildMoveStringForAi(state, found.X, found.Y);
                    return;
                }
            }

            // Only the string is reset here; the action type is not written.
            InvalidateMoveString(state);
        }

        /// <summary>
        /// aiCommand_MoveOrder (moveorder.asm:26-244): an enemy that can move and holds a
        /// primary order to a position or a standing combatant follows it; otherwise it stays
        /// put. An ally is not supported.
        /// </summary>
        /// <remarks>
        /// The mode byte drives BlockNonMovableSpacesAroundDestination or
        /// BlockAndCarveAroundDestination after the order has been handled, for the mover or,
        /// when its order names a defeated combatant, for that combatant.
        /// </remarks>
        public static int MoveOrder(BattleState state, AiAttackData data, int combatant, int targetType, int mode)
        {
            // The combatant index must fit a byte; the other arguments are masked instead.
            if ((combatant & ~0xFF) != 0)
                throw new NotSupportedException(
                    $"aiCommand_MoveOrder with d0 = ${combatant:X}: the routine and the helpers it calls read d0 as a byte and a word");
            targetType &= 0xFF;
            mode &= 0xFF;
            AiMovementTables tables = data.Movement;
            if (!BattlefieldGrid.IsEnemy(combatant))
                throw new NotSupportedException(
                    "aiCommand_MoveOrder for an ally: the ROM leaves through the pathfinding mode test with an unwritten frame byte (moveorder.asm:32-38, :227-243)");

            Combatant enemyData = BattlefieldGrid.CombatantAt(state, combatant);
            int blockingCombatant = combatant;
            int result;
            // Only the low byte of the current move counts, and 0 means the mover cannot move.
            if ((byte)enemyData.Move.Current == 0)
            {
                result = Stay(state);
            }
            else
            {
                var (primaryOrder, secondaryOrder) = MoveOrders(enemyData);
                if (primaryOrder == OrderNone)
                {
                    result = Stay(state);
                }
                else if ((primaryOrder & OrderMoveToBit) == 0 && BattlefieldGrid.CombatantAt(state, primaryOrder).Hp == 0)
                {
                    // An order naming a defeated combatant makes the blocking run around that
                    // combatant instead of the mover.
                    blockingCombatant = primaryOrder;
                    result = Stay(state);
                }
                else
                {
                    result = Order(
                        state, data, tables, combatant, primaryOrder, targetType);
                }
            }

            // The blocking runs after every outcome, a stay included.
            if (mode == ModeBlockNonMovable)
                BlockNonMovableSpacesAroundDestination(state, tables, blockingCombatant);
            if (mode == ModeBlockAndCarve)
                BlockAndCarveAroundDestination(state, tables, blockingCombatant);

            return result;
        }

        private static int Stay(BattleState state)
        {
            // The EOS string, the stay-put action.
            StayPut(state);
            return MoveOrderFailed;
        }

        /// <summary>
        /// The location-dependent tail of aiCommand_MoveOrder (moveorder.asm:215-223, :227-244).
        /// </summary>
        private static int Order(BattleState state, AiAttackData data, AiMovementTables tables, int combatant, int order, int targetType)
        {
            // Target type 0 looks for an attack position from the mover's own cell, with allies
            // counted as occupied. Any other type requires bit 7 of the mover's own cell to be
            // set.
            if (targetType == 0)
            {
                BattlefieldOccupancy.UpdateOccupiedByAllies(state, true);
                var (budget, strideX, strideY) = InitializeMovementArrays(state, tables, combatant);
                BuildMovementArrays(state, state.Scratch.MoveCosts, budget, strideX, strideY);
                BattlefieldOccupancy.UpdateOccupiedByAllies(state, false);
                if (!DetermineAttackPositionForMoveOrder(state, combatant))
                {
                    state.Scratch.MoveString = new byte[] { EndOfString };
                    state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
                    return MoveOrderFailed;
                }
            }
            else if (!GetCurrentTerrainTypeForMoveOrder(state, combatant))
            {
                state.Scratch.MoveString = new byte[] { EndOfString };
                state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
                return MoveOrderFailed;
            }

            ClearAllTemporaryObstructionFlags(state);
            // The quadrant blocking is in place only for the attack test. It is cleared again
            // before the move-order string is built.
            ApplyQuadrantTerrainMarking(state, tables, combatant);
            // A zero from the attack routine ends the order with 0, and no move-order string is
            // built.
            if ((AiAttack.Attack(state, data, combatant, 0) & 0xFF) == 0)
                return 0;

            ClearAllTemporaryObstructionFlags(state);
            BuildMoveStringForMoveOrder(state,
                tables, TargetingAttackPosition, combatant, order);
            if (state.Scratch.MoveString[0] == EndOfString)
            {
                StayPut(state);
                return MoveOrderFailed;
            }

            state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
            return 0;
        }

        /// <summary>
        /// The terrain test the location-reusing path of aiCommand_MoveOrder takes
        /// (moveorder.asm:216-219): the obstruction bit of the mover's own cell.
        /// </summary>
        private static bool GetCurrentTerrainTypeForMoveOrder(BattleState state, int combatant)
        {
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant);
            if (!BattlefieldGrid.InField(mover.X, mover.Y))
                throw new NotSupportedException(
                    $"GetCurrentTerrainType of combatant {combatant} at ({mover.X}, {mover.Y}): outside the 48x48 battlefield");

            BattlefieldGrid.RequireCells(state.Scratch.Terrain, "terrain");
            return (state.Scratch.Terrain[BattlefieldGrid.Cell(mover.X, mover.Y)] & 0x80) != 0;
        }

        /// <summary>
        /// The finder leg of aiCommand_MoveOrder: a feasible cell at maximum attack range 0,
        /// else at maximum attack range 1, with the mover's sign-extended X as the result's
        /// high byte.
        /// </summary>
        private static bool DetermineAttackPositionForMoveOrder(BattleState state, int combatant)
        {
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant);
            BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
            int highWord = (ushort)unchecked((sbyte)mover.X);
            AttackPosition found = Targeting.DetermineAttackPosition(state.Scratch, mover.X, mover.Y, 0, 0);
            // The sign-extended X fills the high byte: X = −2 gives $FFFE, kept as $FF00, and a
            // found X of $FF then makes $FFFF. Only the word $FFFF retries at range 1, and only
            // the low byte decides the result.
            int result = highWord & unchecked((int)0xFF00) | found.X;
            if (result == 0xFFFF)
            {
                found = Targeting.DetermineAttackPosition(state.Scratch, mover.X, mover.Y, 1, 1);
                result = highWord & unchecked((int)0xFF00) | found.X;
            }

            return (result & 0xFF) != 0;
        }

        /// <summary>
        /// The attack position finder over the targeting rules, or null where none is feasible.
        /// </summary>
        public static AiPosition? TargetingAttackPosition(
            BattleState state, int targetX, int targetY, int maxRange, int minRange)
        {
            AttackPosition feasible = Targeting.DetermineAttackPosition(
                state.Scratch, targetX, targetY, maxRange, minRange);
            return feasible.IsNone ? null : new AiPosition(feasible.X, feasible.Y);
        }

        /// <summary>
        /// The movable byte is the high byte and the total cost the low byte. Movable 0 with total
        /// 20 gives $0014, and any movable byte with bit 7 set gives $8000 or more.
        /// </summary>
        private static ushort CostWord(byte[] total, byte[] movable, int cell) =>
            (ushort)((movable[cell] << 8) | total[cell]);

        /// <summary>
        /// BuildMoveString (aibattle.asm:1869-1948): walk the cost gradient from the start
        /// position downhill, stopping once the cost has fallen by the budget.
        /// </summary>
        public static void BuildMoveString(BattleState state, int x, int y, int budget)
        {
            byte[] total = state.Scratch.TotalMoveCostGrid;
            byte[] movable = state.Scratch.MovableGrid;
            int start = StartCell(total, movable, x, y);
            // The walk stops once the cost has fallen by the budget: a start cost of 20 and a
            // budget of 4 give a stop of 16. A start cost below the budget wraps past $8000 and is
            // clamped to 0, so the walk then runs all the way to the seed.
            ushort stop = (ushort)(CostWord(total, movable, start) - unchecked((sbyte)budget));
            if ((stop & 0x8000) != 0)
                stop = 0;
            WriteMoveString(state, TracePath(total, movable, start, stop));
        }

        /// <summary>
        /// The path from the cost array's seed to the given position: the walk down from the
        /// position, reversed, with each step's direction inverted.
        /// </summary>
        public static void BuildMoveStringForAi(BattleState state, int x, int y) =>
            BuildMoveStringForAi(state, state.Scratch.TotalMoveCostGrid, state.Scratch.MovableGrid, x, y);

        public static void BuildMoveStringForAi(BattleState state, byte[] total, byte[] movable, int x, int y)
        {
            // Stop 0 walks all the way to the seed of the cost arrays. After reversing and XOR
            // with 2 (0↔2, 1↔3), the steps run from the seed to (x, y). For example, a walk of [0,
            // 1] (x+1, y−1) becomes [3, 2] (y+1, x−1).
            List<byte> decreasing = TracePath(total, movable, StartCell(total, movable, x, y), 0);
            decreasing.Reverse();
            for (int i = 0; i < decreasing.Count; i++)
                decreasing[i] ^= 2;
            WriteMoveString(state, decreasing);
        }

        /// <summary>
        /// GetMoveStringDestination (moveorder.asm:121-138): the cell the string walks to,
        /// stopping on its $FF or on any byte past 3.
        /// </summary>
        public static AiPosition GetMoveStringDestination(BattleState state, int combatant)
        {
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant & 0xFF);
            int x = mover.X;
            int y = mover.Y;
            byte[] buffer = state.Scratch.MoveString;
            for (int i = 0; ; i++)
            {
                if (i >= buffer.Length)
                    throw new NotSupportedException("GetMoveStringDestination on a move string without its $FF terminator in the first 64 bytes");
                switch (buffer[i])
                {
                    case EndOfString:
                        return new AiPosition(x, y);
                    // Step codes are 0 for x+1, 1 for y−1, 2 for x−1 and 3 for y+1, the same codes
                    // NextStep emits.
                    case 0: x++; break;
                    case 1: y--; break;
                    case 2: x--; break;
                    case 3: y++; break;
                    default: return new AiPosition(x, y);
                }
            }
        }

        /// <summary>
        /// The start cell of a walk: the low bytes of x and y on the 48x48 grid.
        /// </summary>
        private static int StartCell(byte[] total, byte[] movable, int x, int y)
        {
            BattlefieldGrid.RequireCells(total, nameof(total));
            BattlefieldGrid.RequireCells(movable, nameof(movable));
            int cell = ((y & 0xFF) * 48) + (x & 0xFF);
            if (cell >= BattlefieldGrid.CellCount)
                throw new NotSupportedException($"A move string from ({x & 0xFF}, {y & 0xFF}), outside the 48x48 grid");
            return cell;
        }

        private const int CornerCheckGap = 3;
        private const int AdjacencyStep = 1;
        private const int MapBreadth = 48;

        /// <summary>
        /// The gradient descent that <see cref="BuildMoveString"/> and <see cref="BuildMoveStringForAi"/>
        /// share (aibattle.asm:1894-1940).
        /// </summary>
        private static List<byte> TracePath(byte[] total, byte[] movable, int start, ushort stop)
        {
            var decreasing = new List<byte>();
            ushort cell = (ushort)start;
            int previous = 0;
            while (true)
            {
                ushort cost = CostWord(total, movable, cell);
                // The stop is inclusive: a cell whose cost equals the stop ends the walk without a
                // step. A cost of 0 marks the seed.
                if (stop >= cost)
                    break;
                if (cost == 0)
                    break;
                int step = NextStep(total, movable, ref cell, ref previous, (ushort)(cost - 1));
                if (step < 0)
                    break;
                decreasing.Add((byte)step);
                // A 64th step throws, so a string holds at most 63 steps plus its $FF.
                if (decreasing.Count >= MoveStringCapacity)
                    throw new NotSupportedException($"A move string of {decreasing.Count} steps or more: only 64 bytes of it are projected");
            }

            return decreasing;
        }

        /// <summary>
        /// The direction candidates (aibattle.asm:1911-1940): each neighbour that is no
        /// costlier than the best so far becomes a candidate and the new best; the previous
        /// step's direction is dropped when other candidates remain.
        /// </summary>
        private static int NextStep(byte[] total, byte[] movable, ref ushort cell, ref int previous, ushort best)
        {
            int candidates = 0;
            // Offer gets cost − 1 as its first bound, so only neighbours strictly cheaper than the
            // current cell qualify. Each later neighbour must also be no costlier than the best
            // accepted so far, but bits accepted earlier stay set.
            Offer(cell + AdjacencyStep, 0x01);
            Offer(cell - AdjacencyStep, 0x04);
            Offer(cell - MapBreadth, 0x02);
            Offer(cell + MapBreadth, 0x08);

            int direction;
            // The previous step's direction is dropped when another candidate remains, so the walk
            // alternates directions where it can and repeats one only when that is its sole way
            // down.
            if ((previous & candidates) != 0 && (candidates ^ previous) != 0)
                candidates ^= previous;
            // Ties go by bit order: x+1 first, then y−1, then x−1, then y+1. This differs from the
            // order in which the neighbours were offered.
            if ((candidates & 0x01) != 0)
            {
                direction = 0;
                previous = 0x01;
                cell += AdjacencyStep;
            }
            else if ((candidates & 0x02) != 0)
            {
                direction = 1;
                previous = 0x02;
                cell -= MapBreadth;
            }
            else if ((candidates & 0x04) != 0)
            {
                direction = 2;
                previous = 0x04;
                cell -= AdjacencyStep;
            }
            else if ((candidates & 0x08) != 0)
            {
                direction = 3;
                previous = 0x08;
                cell += MapBreadth;
            }
            else
            {
                return -1;
            }

            return direction;

            void Offer(int neighbour, int bit)
            {
                // A step before cell 0 wraps to $FFFF as a ushort, and a step past the last cell
                // lands at CellCount or more. Both are refused here.
                ushort index = (ushort)neighbour;
                if (index >= BattlefieldGrid.CellCount)
                    return;
                ushort cost = CostWord(total, movable, index);
                // A movable byte with bit 7 set lifts the word to $8000 or more, so such cells are
                // never stepped onto.
                if ((cost & 0x8000) != 0)
                    return;

                // The difference is a 16-bit word. Zero, or a wrap past $8000, means the neighbour
                // is no costlier than the best. With best 9, a cost of 7 gives $FFFE and is
                // accepted, while a cost of 11 gives 2 and is refused.
                ushort distance = (ushort)(cost - best);
                if ((distance & 0x8000) == 0 && distance != 0)
                    return;

                candidates |= bit;
                best = cost;
            }
        }

        private static void WriteMoveString(BattleState state, List<byte> path)
        {
            path.Add(0xFF);
            state.Scratch.MoveString = path.ToArray();
        }

        /// <summary>
        /// ClearAllTemporaryObstructionFlags (aibattle5.asm:3110-3134): all cells except
        /// those of value $FF lose their obstruction bits.
        /// </summary>
        public static void ClearAllTemporaryObstructionFlags(BattleState state)
        {
            byte[] terrain = state.Scratch.Terrain;
            BattlefieldGrid.RequireCells(terrain, nameof(terrain));
            for (int i = 0; i < terrain.Length; i++)
            {
                // Cells holding $FF are never changed by any blocking or clearing routine here, so
                // they keep their value through every cycle.
                if (terrain[i] != 0xFF)
                    terrain[i] &= unchecked((byte)~ObstructionBits);
            }
        }

        /// <summary>
        /// BlockNonMovableSpacesAroundDestination (aibattle.asm:1018-1056): with the mover's
        /// budget, movement arrays are built from its move-order destination, and every cell
        /// whose movable byte has bit 7 set is blocked.
        /// </summary>
        public static void BlockNonMovableSpacesAroundDestination(BattleState state, AiMovementTables tables, int combatant)
        {
            combatant &= 0xFF;
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant);
            if (OrderDestination(state, tables, mover) is not AiPosition destination)
                return;

            // This build overwrites the shared movement arrays. A caller that needs the mover's
            // own arrays rebuilds them afterwards, as Move does.
            int budget = InitializeMovementArrays(state, tables, combatant).Range1B;
            BuildMovementArrays(state, state.Scratch.MoveCosts, budget, destination.X, destination.Y);

            byte[] terrain = state.Scratch.Terrain;
            byte[] movable = state.Scratch.MovableGrid;
            for (int i = 0; i < BattlefieldGrid.CellCount; i++)
            {
                if (terrain[i] == 0xFF)
                    continue;
                if ((movable[i] & 0x80) != 0)
                    terrain[i] |= ObstructionBits;
            }
        }

        /// <summary>
        /// BlockAndCarveAroundDestination (aibattle.asm:2597-2651): with a last target the
        /// tether leg runs; otherwise the whole map is blocked and the destination's first
        /// three rings are carved free.
        /// </summary>
        public static void BlockAndCarveAroundDestination(BattleState state, AiMovementTables tables, int combatant)
        {
            combatant &= 0xFF;
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant);
            byte[] lastTarget = state.Ai.LastTarget;
            // Slots are indexed by the low 7 bits, so enemy 130 uses slot 2.
            int slot = combatant & 0x7F;
            if (slot >= lastTarget.Length)
                throw new NotSupportedException($"AI_LAST_TARGET_TABLE entry {slot}: the table holds {lastTarget.Length} entries");
            // $FF in the last-target table means none; any other value takes the five-ring leg.
            if (lastTarget[slot] != EndOfString)
            {
                BlockAndCarveForTetheredTarget(state, tables, combatant);
                return;
            }

            if (OrderDestination(state, tables, mover) is not AiPosition destination)
                return;

            BlockAllAndCarve(state, destination, 3);
        }

        /// <summary>
        /// BlockAndCarveAroundDestination's tether leg (aibattle.asm:2605-2628): block the
        /// map and carve the destination's first five rings free.
        /// </summary>
        public static void BlockAndCarveForTetheredTarget(BattleState state, AiMovementTables tables, int combatant)
        {
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant & 0xFF);
            if (OrderDestination(state, tables, mover) is not AiPosition destination)
                return;

            BlockAllAndCarve(state, destination, 5);
        }

        /// <summary>
        /// MoveOrderDestination (aibattle.asm:1800-1819): none for no order or an order
        /// naming a defeated combatant.
        /// </summary>
        private static AiPosition? OrderDestination(BattleState state, AiMovementTables tables, Combatant c)
        {
            int order = MoveOrders(c).Primary;
            if (order == OrderNone)
                return null;
            if ((order & OrderMoveToBit) == 0 && BattlefieldGrid.CombatantAt(state, order).Hp == 0)
                return null;

            return GetMoveOrderPosition(state, tables, order);
        }

        /// <summary>
        /// Block the map and carve rings around the destination (shared tail of the two builder legs).
        /// </summary>
        private static void BlockAllAndCarve(BattleState state, AiPosition center, int rings)
        {
            byte[] terrain = state.Scratch.Terrain;
            BattlefieldGrid.RequireCells(terrain, nameof(terrain));
            for (int i = 0; i < terrain.Length; i++)
            {
                if (terrain[i] != 0xFF)
                    terrain[i] |= ObstructionBits;
            }

            for (int ring = 0; ring < rings; ring++)
                ClearObstructionFlagsAroundDestination(state, Rings[ring], center);
        }

        /// <summary>
        /// ClearObstructionFlagsAroundDestination (aibattle.asm:2702-2769): the offsets
        /// are added to the position's low bytes, and cells inside the map lose their
        /// obstruction bits.
        /// </summary>
        private static void ClearObstructionFlagsAroundDestination(BattleState state,
            (int X, int Y)[] ring, AiPosition center)
        {
            byte[] terrain = state.Scratch.Terrain;
            foreach ((int dx, int dy) in ring)
            {
                // Offsets change only the low byte. A centre X of 1 with dx −2 gives $FF, which
                // fails the 48 test, so offsets past a map edge are skipped rather than wrapped to
                // the far side. A nonzero high byte gives 256 or more and is skipped too.
                int y = AddToLowByte(center.Y, dy);
                if (y >= MapBreadth)
                    continue;
                int x = AddToLowByte(center.X, dx);
                if (x >= MapBreadth)
                    continue;
                int cell = BattlefieldGrid.Cell(x, y);
                if (terrain[cell] != 0xFF)
                    terrain[cell] &= unchecked((byte)~ObstructionBits);
            }
        }

        /// <summary>
        /// A byte add on a word: the offset is added to the low byte only, and the result is
        /// masked to 16 bits.
        /// </summary>
        private static int AddToLowByte(int word, int offset) =>
            (ushort)((word & 0xFF00) | unchecked(word + offset) & 0xFF);

        /// <summary>
        /// UpdateMovableGrid (battlefield1.asm:5437-5458): set or clear bit 7 of the movable
        /// byte under every living, positioned ally.
        /// </summary>
        public static void UpdateMovableGrid(BattleState state, bool set)
        {
            byte[] movable = state.Scratch.MovableGrid;
            BattlefieldGrid.RequireCells(movable, nameof(movable));
            for (int i = 0; i < AllyCount; i++)
            {
                Combatant c = BattlefieldGrid.CombatantAt(state, i);
                if (c.Hp == 0 || !BattlefieldGrid.InField(c.X, c.Y))
                    continue;
                int cell = BattlefieldGrid.Cell(c.X, c.Y);
                if (set)
                    movable[cell] |= 0x80;
                else
                    movable[cell] &= 0x7F;
            }
        }

        /// <summary>
        /// Blocks the three map rectangles that lie away from the quadrant of the mover's
        /// move order.
        /// </summary>
        public static void ApplyQuadrantTerrainMarking(BattleState state, AiMovementTables tables, int combatant)
        {
            var (quadrant, x, y) = DetermineMoveOrderQuadrant(state, tables, combatant & 0xFF);
            switch (quadrant)
            {
                // Rectangle codes around the corner are 0 upper right, 1 upper left, 2 lower left
                // and 3 lower right. That is why quadrants 2 and 3 leave rectangles 3 and 2 open.
                // With the corner (6, 14), rectangle 0 (rows 0–14, columns 6–47) stays open and
                // holds (15, 5). Quadrant 255, for a defeated target, matches no case and blocks
                // nothing.
                case 0:
                    MarkTerrainRectangleObstructed(state, 1, x, y);
                    MarkTerrainRectangleObstructed(state, 2, x, y);
                    MarkTerrainRectangleObstructed(state, 3, x, y);
                    break;
                case 1:
                    MarkTerrainRectangleObstructed(state, 0, x, y);
                    MarkTerrainRectangleObstructed(state, 2, x, y);
                    MarkTerrainRectangleObstructed(state, 3, x, y);
                    break;
                case 3:
                    MarkTerrainRectangleObstructed(state, 0, x, y);
                    MarkTerrainRectangleObstructed(state, 1, x, y);
                    MarkTerrainRectangleObstructed(state, 3, x, y);
                    break;
                case 2:
                    MarkTerrainRectangleObstructed(state, 0, x, y);
                    MarkTerrainRectangleObstructed(state, 1, x, y);
                    MarkTerrainRectangleObstructed(state, 2, x, y);
                    break;
            }
        }

        private static (int Quadrant, int X, int Y) DetermineMoveOrderQuadrant(BattleState state, AiMovementTables tables, int combatant)
        {
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant);
            int x = mover.X;
            int y = mover.Y;
            var (primaryOrder, secondaryOrder) = MoveOrders(mover);
            int order = primaryOrder != OrderNone ? primaryOrder : secondaryOrder != OrderNone ? secondaryOrder
                : throw new NotSupportedException("DetermineMoveOrderQuadrant for a combatant with neither a primary nor a secondary move order: it returns an unset register");

            if ((order & OrderMoveToBit) == 0 && BattlefieldGrid.CombatantAt(state, order).Hp == 0)
                return (QuadrantDeadTarget, x, y);

            AiPosition target = GetMoveOrderPosition(state, tables, order);
            int quadrant = 0;
            // Bit 0 means the order's position lies left of the mover; bit 1 means it lies level
            // with it or below. So quadrant 0 is right and above, 1 left and above, 2 right and
            // below, and 3 left and below.
            if (target.X < x)
                quadrant |= 1;
            if (target.Y >= y)
                quadrant |= 2;

            // The corner is moved four cells away from the order's side on each axis,
            // clipped to the map.
            x = quadrant switch
            {
                0 or 2 => Math.Max(x - 4, 0),
                _ => Math.Min(x + 4, MapMaxX),
            };
            y = quadrant switch
            {
                2 or 3 => Math.Max(y - 4, 0),
                _ => Math.Min(y + 4, MapMaxY),
            };
            // Example: mover at (10, 10) with the order's position at (15, 5) gives quadrant 0 and
            // a corner of (6, 14).
            return (quadrant, x, y);
        }

        private static void MarkTerrainRectangleObstructed(BattleState state, int code, int x, int y)
        {
            int downX, rightX, upY, leftY;
            switch (code)
            {
                // downX..rightX are the rows and upY..leftY the columns, both inclusive. The
                // corner's row and column belong to every rectangle, so the blocked ones also
                // cover the open rectangle's edge row and column.
                case 0: (downX, rightX, upY, leftY) = (0, y, x, 47); break;
                case 1: (downX, rightX, upY, leftY) = (0, y, 0, x); break;
                case 2: (downX, rightX, upY, leftY) = (y, 47, 0, x); break;
                case 3: (downX, rightX, upY, leftY) = (y, 47, x, 47); break;
                default:
                    throw new NotSupportedException($"MarkTerrainRectangleObstructed with selection {code}");
            }

            if (rightX < downX || leftY < upY)
                throw new NotSupportedException(
                    "MarkTerrainRectangleObstructed with an empty rectangle: the ROM's dbf counters run past the map");

            byte[] terrain = state.Scratch.Terrain;
            BattlefieldGrid.RequireCells(terrain, nameof(terrain));
            for (int y2 = downX; y2 <= rightX; y2++)
            {
                for (int x2 = upY; x2 <= leftY; x2++)
                {
                    int cell = y2 * 48 + x2;
                    if (terrain[cell] != 0xFF)
                        terrain[cell] |= ObstructionBits;
                }
            }
        }

        /// <summary>
        /// DetermineAiStandbyMovement (aibattle.asm:2866-3228): three of eight random draws
        /// keep the mover in place; an eligible mover takes its starting position, or its
        /// primary order's position, as the seed, and picks at random one of the standby
        /// offsets from there that has a feasible attack position and differs from the
        /// offset it chose last time.
        /// </summary>
        public static void DetermineAiStandbyMovement(BattleState state, AiMovementTables tables,
            AttackPositionFinder findAttackPosition, int combatant)
        {
            combatant &= 0xFF;
            Combatant mover = BattlefieldGrid.CombatantAt(state, combatant);
            int random = RandomUnder(state, 8);
            // Results 2, 4 and 6 out of 0–7 keep the mover in place, three chances in eight.
            if (random is 2 or 4 or 6)
            {
                StayPut(state);
                return;
            }

            var (invalid, currentPosition) = ValidateAiStandbyEligibility(mover);
            if (invalid != 0)
            {
                StayPut(state);
                return;
            }

            int seedX, seedY;
            if (!currentPosition)
            {
                (seedX, seedY) = StartingPosition(state, tables, combatant);
            }
            else
            {
                int order = MoveOrders(mover).Primary;
                AiPosition orderPosition = GetMoveOrderPosition(state, tables, order);
                seedX = orderPosition.X & 0xFF;
                seedY = orderPosition.Y & 0xFF;
            }

            int budget;
            int strideX;
            int strideY;
            (budget, strideX, strideY) = InitializeMovementArrays(state, tables, combatant);
            BuildMovementArrays(state, state.Scratch.MoveCosts, budget, strideX, strideY);
            BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);

            byte[] combatantMemory = state.Ai.Memory;
            int memorySlot = combatant & 0x7F;
            if (memorySlot >= combatantMemory.Length)
                throw new NotSupportedException(
                    $"AI_MEMORY_TABLE entry {memorySlot}: the table holds {combatantMemory.Length} entries");
            // The memory byte holds the standby move count (3 or 4) in its low nibble and the last
            // chosen option in its high nibble. For example, $23 is count 3 with last option 2.
            int memory = combatantMemory[memorySlot] & 0x0F;
            // A count of 0 means no count has been drawn yet, or the last activation found no
            // valid option.
            if (memory == 0)
            {
                // A first activation draws the standby move count.
                memory = RandomUnder(state, 2) == 0 ? 4 : 3;
                combatantMemory[memorySlot] = (byte)memory;
            }

            if (memory is not (3 or 4))
                throw new NotSupportedException(
                    $"DetermineAiStandbyMovement with a standby move count of {memory}: pt_StandbyAiMovements has entries for 3 and 4");

            // On a first activation the high nibble is 0, so option 0 is excluded as well.
            int chosen = combatantMemory[memorySlot] >> 4;
            ImmutableArray<StandbyOffset> offsets = tables.StandbyMovements[memory - 3];
            int validMask = 0;
            for (int option = 0; option < memory; option++)
            {
                int candidateX = unchecked((byte)(offsets[option].Dx + seedX));
                int candidateY = unchecked((byte)(offsets[option].Dy + seedY));
                // The add is done in bytes: a seed of 2 with an offset of −3 gives $FF, and its
                // bit 7 rules it out.
                if ((candidateX & 0x80) != 0 || candidateX > MapBreadth)
                    continue;
                if ((candidateY & 0x80) != 0 || candidateY > MapBreadth)
                    continue;
                if (findAttackPosition(state, candidateX, candidateY, 0, 0) is not null)
                    validMask |= 1 << option;
            }

            // The offset chosen last time is excluded.
            validMask &= ~(1 << chosen);
            if ((validMask & 0xFF) == 0)
            {
                // Clearing the whole byte makes the next activation draw a new count and forget
                // the last option.
                combatantMemory[memorySlot] = 0;
                StayPut(state);
                return;
            }

            int validOptions = 0;
            // Options at or past the count are never set, so counting four bits counts the same
            // valid options.
            for (int option = 0; option < 4; option++)
            {
                if ((validMask & (1 << option)) != 0)
                    validOptions++;
            }

            // With one valid option, RandomUnder returns 0 after a single draw.
            int pick = RandomUnder(state, validOptions);

            // The pick indexes the valid options by ascending index.
            int picked = -1;
            {
                int valid = 0;
                for (int option = 0; option < memory; option++)
                {
                    if ((validMask & (1 << option)) == 0)
                        continue;
                    if (valid == pick)
                    {
                        picked = option;
                        break;
                    }

                    valid++;
                }

                if (picked < 0)
                    throw new NotSupportedException("DetermineAiStandbyMovement could not place its random pick among the valid cells");
            }

            // The count in the low nibble is kept.
            combatantMemory[memorySlot] = (byte)((picked << 4) | (combatantMemory[memorySlot] & 0x0F));

            int destinationX = unchecked((byte)(offsets[picked].Dx + seedX));
            int destinationY = unchecked((byte)(offsets[picked].Dy + seedY));
            BuildMoveStringForAi(state, destinationX, destinationY);
            state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
        }

        private static (int Invalid, bool CurrentPosition) ValidateAiStandbyEligibility(Combatant c)
        {
            // The move orders and the trigger regions of an enemy.
            var (primaryOrder, secondaryOrder) = MoveOrders(c);
            if (c.Region1 is not { } firstRegion || c.Region2 is not { } secondRegion)
                throw new NotSupportedException($"GetTriggerRegions of combatant {c.Index}: trigger regions are an enemy field");

            int invalid;
            bool currentPosition = false;
            // Region 15 means no region. A primary order with a first region, or a secondary order
            // with a second region, is ineligible. A primary order with no first region, no
            // secondary order and a second region seeds from the order's position. A missing
            // primary with a first region, or a missing secondary with a second region, seeds from
            // the starting position. Everything else is ineligible.
            if (primaryOrder != OrderNone && firstRegion != NoRegion)
                invalid = 1;
            else if (secondaryOrder != OrderNone && secondRegion != NoRegion)
                invalid = 1;
            else if (primaryOrder != OrderNone && firstRegion == NoRegion && secondaryOrder == OrderNone && secondRegion != NoRegion)
                (invalid, currentPosition) = (0, true);
            else if (primaryOrder == OrderNone && firstRegion != NoRegion)
                (invalid, currentPosition) = (0, false);
            else if (secondaryOrder == OrderNone && secondRegion != NoRegion)
                (invalid, currentPosition) = (0, false);
            else
                invalid = 1;

            return (invalid, currentPosition);
        }

        private static (int X, int Y) StartingPosition(BattleState state, AiMovementTables tables, int combatant)
        {
            BattleSetup setup = Setup(state, tables);

            // GetCombatantStartingPosition (aibattle.asm:1655-1674): enemies and allies from
            // the battle's setup entries.
            if (BattlefieldGrid.IsEnemy(combatant))
            {
                // Enemy 130 reads setup entry 2.
                int enemy = combatant & 0x7F;
                if (enemy >= setup.Enemies.Length)
                    throw new NotSupportedException(
                        $"GetCombatantStartingPosition of enemy {enemy}: battle {state.Battle} has {setup.Enemies.Length} enemy entries");
                return (setup.Enemies[enemy].X, setup.Enemies[enemy].Y);
            }

            // Ally indices more than one past the entry count yield ($FF, $FF); the index just
            // past the list throws.
            if (combatant > setup.Allies.Length)
                return (0xFF, 0xFF);
            if (combatant == setup.Allies.Length)
                throw new NotSupportedException(
                    $"GetCombatantStartingPosition of ally {combatant}: it is the first index past battle {state.Battle}'s {setup.Allies.Length} ally entries");
            return (setup.Allies[combatant].X, setup.Allies[combatant].Y);
        }
    }
}
