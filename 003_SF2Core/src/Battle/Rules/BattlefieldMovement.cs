using System;
using System.Linq;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// The terrain movement-cost table and the movement grid flood fill
/// (BfldMov_PopulateMoveCostsTable, movedata.asm:1053-1125; BuildMovementArrays,
/// movedata.asm:1010-1049; track-h/docs/move_range.md), built over the battlefield
/// grid with bit 7 of its terrain byte as the occupied flag.
/// </summary>
public static class BattlefieldMovement
{
    /// <summary>MOVECOSTS_TABLE_SIZE, the low nibbles the terrain obstacle byte maps through.</summary>
    private const int CostCount = 16;

    /// <summary>BFLDSCOST_PROCESS_LOOP's index mask (movedata.asm:1152-1155).</summary>
    private const int BucketMask = 0x1F;

    /// <summary>TERR_ENTRY_OBSTRCUTED_MASK (battlelogic.inc:39).</summary>
    private const int TerrainEntryMask = 0x1F;

    /// <summary>PopulateMoveCostsTable's refusal (movedata.asm:1120-1123, then are_we_impassable_or_not).</summary>
    private const byte BlockedCost = 0xFF;

    /// <summary>
    /// BattleMovementSetup (battles_1.asm:1477-1493) for the mover: the terrain
    /// table the mover's movetype selects, and the flood over twice its Move.
    /// </summary>
    public static void BuildMovementRangeGrid(BattleState state, int mover, LandEffectTable landEffects)
    {
        // The mover is read before the opponents' tiles are marked.
        Combatant combatant = BattlefieldGrid.CombatantAt(state, mover);
        // movedata.asm:706-735: the opponents are marked occupied for the flood and cleared after.
        BattlefieldOccupancy.UpdateOccupiedByOpponents(state, mover, set: true);

        PopulateMoveCostsTable(state.Scratch.MoveCosts, landEffects, combatant.MoveType);
        // The budget is twice the current Move, so Move 5 gives a budget of 10.
        int budget = combatant.Move.Current * 2;
        BuildMovementArrays(
            state.Scratch.TotalMoveCostGrid, state.Scratch.MovableGrid,
            state.Scratch.Terrain, state.Scratch.MoveCosts, budget, combatant.X, combatant.Y);
        BattlefieldOccupancy.UpdateOccupiedByOpponents(state, mover, set: false);
    }

    /// <summary>
    /// BfldMov_PopulateMoveCostsTable (movedata.asm:1098-1124): the sixteen bytes the
    /// terrain bits index, 255 where the land effect table refuses. Whether the unit
    /// can stand on the index at all is the land effect table's movement column
    /// (PopMoveCostTable_OnlyCheckObstructed, movedata.asm:1142-1145).
    /// </summary>
    public static void PopulateMoveCostsTable(byte[] moveCosts, LandEffectTable landEffects, int movetype)
    {
        if (moveCosts.Length != CostCount)
            throw new ArgumentException($"MOVECOSTS_TABLE is {CostCount} bytes, got {moveCosts.Length}.", nameof(moveCosts));
        // The uint cast also refuses a negative movetype, leaving rows 0 to 12.
        if ((uint)movetype >= 13)
            // movedata.asm names no default: the offset walk would read off the table.
            throw new NotSupportedException(
                $"PopulateMoveCostsTable for movetype {movetype}: the land effect table has 13 rows");
        for (int obstacle = 0; obstacle < CostCount; obstacle++)
        {
            LandEffectMoveCost entry = landEffects[movetype, obstacle];
            // A blocked entry is stored as 0xFF, which the flood reads as -1 through sbyte and
            // refuses. Any cost from 128 to 255 is refused the same way.
            moveCosts[obstacle] = entry.IsBlocked ? BlockedCost : (byte)entry.MoveCost;
        }
    }

    /// <summary>
    /// BuildMovementArrays (movedata.asm:1010-1049), over raw grids: reset both
    /// grids, start at the unit's coordinates, flood. The fringe is kept in 32
    /// buckets keyed by the budget remaining after a step
    /// (FindLowestLotNeighbourSpace, movedata.asm:1153-1158).
    /// A budget above $7FFF is refused: the ROM's word counter and unsigned cost
    /// compare differ there (movedata.asm:1020-1027).
    /// </summary>
    public static void BuildMovementArrays(
        byte[] totalMoveCosts, byte[] movable, byte[] terrain, ReadOnlySpan<byte> moveCosts,
        int budget, int x, int y)
    {
        BattlefieldGrid.RequireCells(totalMoveCosts, nameof(totalMoveCosts));
        BattlefieldGrid.RequireCells(movable, nameof(movable));
        BattlefieldGrid.RequireCells(terrain, nameof(terrain));
        if (moveCosts.Length != CostCount)
            throw new ArgumentException($"A move cost table is {CostCount} bytes, got {moveCosts.Length}.", nameof(moveCosts));
        // The uint cast refuses a negative budget as well. A budget of 0 marks the start cell and
        // its zero-cost neighbours only.
        if ((uint)budget > 0x7FFF)
            throw new NotSupportedException(
                $"BuildMovementArrays with budget {budget}: the ROM's word counter and unsigned cost compare differ above $7FFF");

        // Both grids reset to 0xFF, so an unreached cell reads 0xFF in each.
        Array.Fill(movable, BattlefieldGrid.Unset);
        Array.Fill(totalMoveCosts, BattlefieldGrid.Unset);
        // Masking turns -1 into 255, which the check refuses. Only the flat index is bounded,
        // though: x 50, y 3 gives cell 194, the same cell as (2, 4).
        int start = (y & 0xFF) * BattlefieldGrid.Width + (x & 0xFF);
        if (start >= BattlefieldGrid.CellCount)
            throw new NotSupportedException(
                $"BuildMovementArrays from ({x & 0xFF}, {y & 0xFF}), outside the 48x48 grid");
        // A span cannot be kept in a class field, so the costs are copied into an array.
        var flood = new MovementFlood(totalMoveCosts, movable, terrain, moveCosts.ToArray(), budget);
        flood.Run(start);
    }

    /// <summary>
    /// The fringe as buckets rather than the records the ROM walks by lowest cost:
    /// a fringe entry registers its neighbours before the entries already queued, so
    /// within a cost the order is most recent first.
    /// </summary>
    private sealed class MovementFlood
    {
        private const int NoLink = -1;

        private readonly byte[] _totalMoveCosts;
        private readonly byte[] _movable;
        private readonly byte[] _terrain;
        private readonly byte[] _moveCosts;
        private readonly int[] _heads;
        /// <summary>
        /// Each bucket is a singly linked list threaded through _next, with one link per cell. A
        /// cell is queued at most once because it is marked reached when queued.
        /// </summary>
        private readonly int[] _next;
        private readonly bool[] _reached;
        private int _remaining;
        private int _moveCount;

        public MovementFlood(byte[] totalMoveCosts, byte[] movable, byte[] terrain, byte[] moveCosts, int budget)
        {
            _totalMoveCosts = totalMoveCosts;
            _movable = movable;
            _terrain = terrain;
            _moveCosts = moveCosts;
            // The bucket of a queued cell is its remaining budget after the step, mod 32.
            // Remaining 40 with step cost 3 gives 37, which is bucket 5.
            _heads = Enumerable.Repeat(NoLink, BucketMask + 1).ToArray();
            _next = new int[BattlefieldGrid.CellCount];
            _reached = new bool[BattlefieldGrid.CellCount];
            _remaining = budget;
        }

        public void Run(int start)
        {
            Expand(start);
            while (true)
            {
                int bucket = _remaining & BucketMask;
                int cell = _heads[bucket];
                if (cell != NoLink)
                {
                    _heads[bucket] = _next[cell];
                    Expand(cell);
                }
                else
                {
                    // When the current bucket is empty, one unit of budget is spent; _moveCount
                    // plus _remaining always equals the starting budget.
                    _moveCount += 1;
                    _remaining -= 1;
                    if (_remaining <= 0) return;
                }
            }
        }

        private void Expand(int cell)
        {
            // movedata.asm:1192-1202, then the four neighbour tests
            // (ProcessLeftCoordinate..ProcessDownCoordinate, movedata.asm:1172-1248).
            _totalMoveCosts[cell] = (byte)_moveCount;
            _movable[cell] = (byte)(_moveCount >> 8);
            _reached[cell] = true;
            // Neighbours are taken by flat index, so the cell after x 47 is x 0 of the next row.
            TestNeighbour(cell + 1);
            TestNeighbour(cell - 1);
            TestNeighbour(cell - BattlefieldGrid.Width);
            TestNeighbour(cell + BattlefieldGrid.Width);
        }

        private void TestNeighbour(int cell)
        {
            if ((uint)cell >= BattlefieldGrid.CellCount) return;
            // A cell keeps the cost of the first path that reaches it; later paths never requeue
            // it.
            if (!_reached[cell]) TestAndMarkNeighbourSpace(cell);
        }

        private void TestAndMarkNeighbourSpace(int cell)
        {
            // movedata.asm:1246/1330-1343: occupancy first, then the table.
            byte terrainByte = _terrain[cell];
            // Obstructed 0xFF has bit 7 set, so it is refused here together with cells marked by
            // opponents.
            if ((terrainByte & BattlefieldGrid.TerrainOccupiedBit) != 0) return;
            // Bit 6, the impassable bit, is masked off here. Bit 4 survives, and indices 16 to 31
            // throw below.
            int index = terrainByte & BucketMask;
            if (index >= CostCount)
                // ACCURACY: a bit-4 byte indexes past the sixteen-entry table.
                throw new NotSupportedException(
                    $"BuildMovementArrays reads move cost {index} past the 16-entry table (terrain byte 0x{terrainByte:X2})");
            sbyte cost = (sbyte)_moveCosts[index];
            if (cost < 0) return;
            if (_remaining < cost) return;
            // An exact fit is marked reached but never expanded, so the flood stops at that cell.
            if (_remaining == cost)
            {
                // A cost that is the whole remainder lands on the generation being
                // counted: write its marks directly (movedata.asm:249-250).
                int landed = cost + _moveCount;
                _totalMoveCosts[cell] = (byte)landed;
                _movable[cell] = (byte)(landed >> 8);
                _reached[cell] = true;
                return;
            }
            int bucket = (_remaining - cost) & BucketMask;
            // The cell is pushed onto the front of its bucket's list, so the most recently queued
            // cell is expanded first within a bucket.
            _next[cell] = _heads[bucket];
            _heads[bucket] = cell;
            _reached[cell] = true;
        }
    }
}
