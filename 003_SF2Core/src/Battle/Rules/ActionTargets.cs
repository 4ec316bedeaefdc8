using System.Collections.Immutable;
using SF2.Core.Data;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Fills <c>Scratch.Targets</c> the way <c>DetermineTargetsByAction</c> does for the action in
/// <c>Scratch.Action</c>. The targets list is byte encoded combatant indexes: bit 7 marks the foe side and
/// bit 6 is this method's sort marker, which is gone again when the list is stored.
/// </summary>
public static class ActionTargets
{
    /// <summary>
    /// Action type codes read from Scratch.Action.Type; code 3 has no case, so such an action
    /// leaves Targets as it was before the sort.
    /// </summary>
    private const int ActionAttack = 0x00;
    private const int ActionCastSpell = 0x01;
    private const int ActionUseItem = 0x02;
    private const int ActionBurstRock = 0x04;
    private const int ActionMuddled = 0x05;
    private const int ActionPrismLaser = 0x06;

    private const int SpellBurstRock = 25;
    private const int SpellAuraLevel4 = 193;
    private const int SpellShine = 42;
    /// <summary>No spell: the item entry is empty or the battle cannot use items.</summary>
    private const int NoItemSpell = 255;
    /// <summary>The item entry only has the low seven bits.</summary>
    private const int ItemEntryMaskIndex = 0b0111_1111;
    /// <summary>A combatant without a battlefield position, as in FUN_00022c96.</summary>
    private const int NoPosition = -1;
    private const int AlliesStart = 0;
    private const int AlliesEnd = 29;
    private const int EnemiesStart = 128;
    private const int EnemiesEnd = 159;
    /// <summary>Set on enemy entries until <see cref="SortTargets"/> clears it, as in FUN_0002326c.</summary>
    private const int SortBit = 64;

    /// <summary>Bit 7 is the foe side, #b10000000 in FUN_00022730.</summary>
    private const int EnemyBit = 0x80;
    /// <summary>Enemy type of the burst rock, compared by FUN_0002326c.</summary>
    private const int EnemyBurstRock = 32;
    private const int EnemyTaros = 88;
    private const int ItemAchillesSword = 61;
    private const int BattleVersusTaros = 18;
    /// <summary>Battle flag set while Achilles is swung at Taros in the Taros battle.</summary>
    private const int FlagAttackingTarosWithAchilles = 112;

    /// <summary>Combatant zero is Bowie, the only member that may swing the sword.</summary>
    private const int ActorBowie = 0;

    private const int FacingRight = 0;
    private const int FacingUp = 1;
    private const int FacingLeft = 2;

    /// <summary>Cells per battlefield row and column.</summary>
    private const int FieldSize = 48;
    private const int FieldCells = FieldSize * FieldSize;

    /// <summary>
    /// Fills <c>Scratch.Targets</c> for <c>Scratch.Action</c> from the shipped tables, grid and combatants,
    /// then sorts the list.
    /// </summary>
    public static void DetermineTargetsByAction(
        BattleState state,
        ActionTargetsData data,
        int actor)
    {
        BattleAction action = state.Scratch.Action;
        switch (action.Type)
        {
            case ActionAttack:
                // FUN_00022cc4 writes the chosen target straight to slot 0 without looking at the grid
                state.Scratch.Targets = [(byte)action.ItemOrSpell];
                break;

            case ActionCastSpell:
                PopulateTargetsListForSpell(state, data, action.Target, action.ItemOrSpell);
                break;

            case ActionUseItem:
                PopulateTargetsListForItemUse(state, data, action.Target, action.ItemOrSpell);
                break;

            case ActionBurstRock:
                PopulateTargetsListForSpell(state, data, actor, SpellBurstRock);
                break;

            case ActionMuddled:
                // A muddled action reaches no one, and sorting an empty list does nothing.
                state.Scratch.Targets = [];
                break;

            case ActionPrismLaser:
                // Both sides go on the grid, so the beam collects friends and foes alike in its
                // line.
                BuildTargetsArray(state, allies: true, enemies: true);
                GetLaserFacing(state, data.Lasers, actor);
                break;
        }

        SortTargets(state);
    }

    /// <summary>
    /// Targets for a used item: the spell the item casts, empty when the item casts none.
    /// </summary>
    public static void PopulateTargetsListForItemUse(
        BattleState state, ActionTargetsData data, int target, int item)
    {
        state.Scratch.Targets = [];
        // Bit 7 of the item entry is dropped, so entry 0x85 reads item 5.
        int spell = data.Items[item & ItemEntryMaskIndex].UseSpell.Raw;
        if (spell == NoItemSpell)
        {
            return;
        }

        PopulateTargetsListForSpell(state, data, target, spell);
    }

    /// <summary>
    /// Targets for a spell: the area the spell covers around <paramref name="target"/>, narrowed to
    /// units on the right side of the field, with dead units skipped.
    /// </summary>
    public static void PopulateTargetsListForSpell(
        BattleState state, ActionTargetsData data, int target, int spell)
    {
        // Spell values wrap at a byte: 281 (256 + 25) is handled as Burst Rock.
        byte entry = (byte)spell;
        if (entry == SpellBurstRock)
        {
            // FUN_000222ee: Burst Rock ignores the actor's side and reaches friends and foes alike
            BuildTargetsArray(state, allies: true, enemies: true);
        }
        else
        {
            // The side comes from the target, not the caster, so a spell aimed at a foe only
            // reaches foes.
            BuildTargetsArray(state, allies: !BattlefieldGrid.IsEnemy(target), enemies: BattlefieldGrid.IsEnemy(target));
        }

        PopulateTargetsList(state, data, target, entry);
    }

    /// <summary>FUN_000222b8..FUN_00022364: bit 7 is the foe side.</summary>
    private static void PopulateTargetsList(BattleState state, ActionTargetsData data, int target, byte entry)
    {
        state.Scratch.Targets = [];
        // These two spells ignore the area table and cover every living, positioned unit on the
        // target's side.
        if (entry == SpellAuraLevel4 || entry == SpellShine)
        {
            // FUN_000223e0: <= 29 walks the allies, anything above walks the foes
            state.Scratch.Targets = BattlefieldGrid.IsEnemy(target)
                ? ListLiving(state, EnemiesStart, EnemiesEnd)
                : ListLiving(state, AlliesStart, AlliesEnd);
        }
        else
        {
            SpellDefinition spell = data.Spells.Find(new SpellEntry(entry));
            // Radius 2 gives three rings, and the loop walks shapes 2, 1 and then 0 (Burst Rock
            // stops at 1).
            int rings = spell.Radius + 1; // the ROM reads radius + 1, its ring counter
            if (rings > data.Spells.AreaShapes.Length)
            {
                throw new NotSupportedException(
                    $"spell area radius {spell.Radius}: pt_SpellRanges holds {data.Spells.AreaShapes.Length} area shapes");
            }

            // Burst Rock skips ring zero, every other spell runs the whole table including it.
            int firstRing = 0;
            if (entry == SpellBurstRock)
            {
                if (rings == 1)
                {
                    throw new NotSupportedException(
                        $"Burst Rock with radius 0: the ROM's ring counter would run off pt_SpellRanges");
                }

                firstRing = 1;
            }

            List<byte> found = [];
            Combatant origin = BattlefieldGrid.CombatantAt(state, target);
            // Outer rings are added first; SortTargets then decides the final order.
            for (int ring = rings - 1; ring >= firstRing; ring--)
            {
                ApplyRelativeCoordinatesList(state, data.Spells.AreaShapes[ring], origin, found);
            }

            state.Scratch.Targets = found.ToArray();
        }
    }

    /// <remarks>FUN_00022472..FUN_000224b4 skip empty (#$ff) cells and dead units.</remarks>
    private static void ApplyRelativeCoordinatesList(
        BattleState state, SpellAreaShape shape, Combatant origin, List<byte> targets)
    {
        // An origin without a battlefield position reaches nothing.
        if (origin.X < 0 || origin.Y < 0)
        {
            return;
        }

        byte[] occupants = state.Scratch.OccupantGrid;
        foreach ((sbyte offsetX, sbyte offsetY) in shape.Offsets)
        {
            int x = origin.X + offsetX;
            int y = origin.Y + offsetY;
            if (!BattlefieldGrid.InField(x, y))
            {
                continue;
            }

            byte occupant = occupants[BattlefieldGrid.Cell(x, y)];
            // BuildTargetsArray leaves cells without a wanted combatant at 255.
            if (occupant == NoItemSpell)
            {
                continue;
            }

            if (BattlefieldGrid.CombatantAt(state, occupant).Hp == 0)
            {
                continue;
            }

            targets.Add(occupant);
        }
    }

    /// <summary>Living combatant indexes among a slot range, doing nothing when the range is empty.</summary>
    private static byte[] ListLiving(BattleState state, int first, int last)
    {
        List<byte> found = [];
        for (int index = first; index <= last; index++)
        {
            Combatant combatant = BattlefieldGrid.CombatantAt(state, index);
            // Only X marks an off-field combatant here; a unit at X -1 is skipped whatever its Y.
            if (combatant.X == NoPosition)
            {
                continue;
            }

            if (combatant.Hp == 0)
            {
                continue;
            }

            found.Add((byte)index);
        }

        return found.ToArray();
    }

    /// <summary>Marks the grid cells combatants of the wanted sides sit on, the rest stay empty.</summary>
    private static void BuildTargetsArray(BattleState state, bool allies, bool enemies)
    {
        BattlefieldGrid.RequireCells(state.Scratch.OccupantGrid, nameof(state.Scratch.OccupantGrid));
        byte[] occupants = state.Scratch.OccupantGrid;
        // The grid is emptied first so combatants from an earlier build do not linger.
        Array.Fill(occupants, (byte)NoItemSpell);
        if (allies)
        {
            AddOccupants(state, AlliesStart, AlliesEnd);
        }

        if (enemies)
        {
            AddOccupants(state, EnemiesStart, EnemiesEnd);
        }
    }

    /// <remarks>
    /// FUN_00022730: dead combatants, combatants with activation bit 3 set and combatants off the field
    /// leave their cell empty.
    /// </remarks>
    private static void AddOccupants(BattleState state, int first, int last)
    {
        byte[] occupants = state.Scratch.OccupantGrid;
        for (int index = first; index <= last; index++)
        {
            Combatant combatant = BattlefieldGrid.CombatantAt(state, index);
            if (combatant.Hp == 0)
            {
                continue;
            }

            const int pt_Cell = 8; // the activation flag that keeps a combatant off the grid
            if ((combatant.Activation & pt_Cell) != 0)
            {
                continue;
            }

            if (!BattlefieldGrid.InField(combatant.X, combatant.Y))
            {
                continue;
            }

            // When two combatants share a cell, the later index wins, so an enemy replaces an
            // ally.
            occupants[BattlefieldGrid.Cell(combatant.X, combatant.Y)] = (byte)index;
        }
    }

    /// <summary>FUN_00022cc4's prism laser scan: from the actor across its battle's pattern.</summary>
    /// <remarks>
    /// The piece's battle must be one of the table's and its pattern byte not #$ff, and the mast's index
    /// below its slot count; a facing beyond the four directions or a scan leaving the battlefield arrays
    /// is not supported.
    /// </remarks>
    public static void GetLaserFacing(
        BattleState state, LaserFacingData lasers, int actor)
    {
        int battle = state.Battle
            ?? throw new NotSupportedException("GetLaserFacing outside a battle");
        // A battle without a laser table yields no targets.
        int battleIndex = lasers.Battles.IndexOf(battle);
        if (battleIndex < 0)
        {
            // the battle has no laser table
            state.Scratch.Targets = [];
            return;
        }

        ImmutableArray<byte> pattern = lasers.FacingByBattle[battleIndex];
        // Only the low seven bits of the actor pick the entry, so enemy 130 reads entry 2.
        int mast = actor & ItemEntryMaskIndex;
        if (mast >= pattern.Length)
        {
            throw new NotSupportedException(
                $"laser facing of combatant {actor}: its battle's table has {pattern.Length} entries "
                + "and the ROM would read the data after it");
        }

        int facing = pattern[mast];
        // 255 in the pattern means this actor fires no beam.
        if (facing == NoItemSpell)
        {
            state.Scratch.Targets = [];
            return;
        }

        if (facing > 0b11)
        {
            throw new NotSupportedException(
                $"laser facing {facing}: the ROM's scan only handles right, up, left and down and would never end");
        }

        Combatant origin = BattlefieldGrid.CombatantAt(state, actor);
        int x = origin.X;
        int y = origin.Y;
        BattlefieldGrid.RequireCells(state.Scratch.TotalMoveCostGrid, nameof(state.Scratch.TotalMoveCostGrid));
        BattlefieldGrid.RequireCells(state.Scratch.MovableGrid, nameof(state.Scratch.MovableGrid));
        BattlefieldGrid.RequireCells(state.Scratch.OccupantGrid, nameof(state.Scratch.OccupantGrid));
        // Both grids start at 255 and the cells the beam crosses are set to 0, so afterwards they
        // mark the beam's path.
        Array.Fill(state.Scratch.TotalMoveCostGrid, (byte)NoItemSpell);
        Array.Fill(state.Scratch.MovableGrid, (byte)NoItemSpell);

        (int stepX, int stepY) = facing switch
        {
            FacingRight => (1, 0),
            FacingUp => (0, -1),
            FacingLeft => (-1, 0),
            _ => (0, 1),
        };
        // The scan starts one cell past the actor, so the actor never targets itself.
        x += stepX;
        y += stepY;

        List<byte> found = [];
        while (true)
        {
            // Row-major index: cell (3, 2) is 2 * 48 + 3 = 99. An origin off the field can throw
            // here.
            int cell = y * FieldSize + x;
            if (cell < 0 || cell >= FieldCells)
            {
                throw new NotSupportedException(
                    $"laser scan reached cell ({x}, {y}), which is outside the battlefield arrays");
            }

            state.Scratch.TotalMoveCostGrid[cell] = 0;
            state.Scratch.MovableGrid[cell] = 0;

            byte occupant = state.Scratch.OccupantGrid[cell];
            if (occupant != NoItemSpell)
            {
                found.Add(occupant);
            }

            x += stepX;
            y += stepY;
            // The scan ends after the last row or column in the beam's direction, at most 47 cells
            // from the actor.
            bool finished = facing switch
            {
                FacingRight => x > FieldSize - 1,
                FacingUp => y < 0,
                FacingLeft => x < 0,
                _ => y > FieldSize - 1,
            };
            if (finished)
            {
                break;
            }
        }

        state.Scratch.Targets = found.ToArray();
    }

    /// <summary>FUN_0002326c/FUN_00023354: flag the burst rock enemies, sort ascending on the raw entries,
    /// move a flagged entry behind the next one when that has more hp, then strip the flag for good.</summary>
    public static void SortTargets(BattleState state)
    {
        byte[] targets = state.Scratch.Targets;
        int count = targets.Length;
        if (count <= 1)
        {
            return;
        }

        // Only foe entries (bit 7) can be burst rocks.
        for (int index = count - 1; index >= 0; index--)
        {
            if ((targets[index] & EnemyBit) == 0)
            {
                continue;
            }

            if (PhysicalAttack.EnemyTypeOf(BattlefieldGrid.CombatantAt(state, targets[index])) == EnemyBurstRock)
            {
                targets[index] |= SortBit;
            }
        }

        // The raw sort puts allies 0..29 first, then foes 128..159, then flagged rocks at 192 and
        // up.
        for (int pass = 0; pass <= count - 2; pass++)
        {
            for (int cursor = pass + 1; cursor < count; cursor++)
            {
                // compared raw, so the flagged entries sort behind the others
                if (targets[pass] >= targets[cursor])
                {
                    (targets[pass], targets[cursor]) = (targets[cursor], targets[pass]);
                }
            }
        }

        // After a swap the flagged entry is checked again at the next index, so it can move
        // several places in this one pass.
        for (int index = 0; index <= count - 2; index++)
        {
            if ((targets[index] & SortBit) == 0)
            {
                continue;
            }

            int hp = HpOf(state, targets[index]);
            int nextHp = HpOf(state, targets[index + 1]);
            if (hp < nextHp)
            {
                (targets[index], targets[index + 1]) = (targets[index + 1], targets[index]);
            }
        }

        for (int i = 0; i < count; i++)
        {
            // No real index uses bit 6 (allies stop at 29, foes at 159), so clearing it on every
            // entry gives back the indexes.
            targets[i] &= unchecked((byte)~SortBit);
        }
    }

    /// <summary>The combatant's current hp, read by index with the sort flag masked off.</summary>
    private static int HpOf(BattleState state, byte entry)
    {
        // Bit 7 is kept, so a foe's entry still reads the foe's combatant.
        int index = entry & ~SortBit;
        return BattlefieldGrid.CombatantAt(state, index).Hp;
    }

    /// <summary>
    /// FUN_00022c56: only in the Taros battle. Sets the Achilles flag when Bowie attacks Taros with the
    /// Achilles Sword, and otherwise marks an attack on Taros as ineffective.
    /// </summary>
    public static void DetermineIneffectiveAttack(
        BattleState state, PhysicalAttackTables tables, int actor, int? target)
    {
        if (state.Battle != BattleVersusTaros)
        {
            return;
        }

        BattlesceneFrame frame = PhysicalAttack.Frame(state);
        // A missing target only throws in this battle; other battles return before it is read.
        int position = target ?? throw new NotSupportedException(
            "DetermineIneffectiveAttack in the Taros battle with a target beyond the end of the targets list");
        bool enemyTaros = PhysicalAttack.EnemyTypeOf(BattlefieldGrid.CombatantAt(state, position)) == EnemyTaros;
        // Cleared on every call here, so a flag from an earlier swing does not carry over.
        ClearFlag(state, FlagAttackingTarosWithAchilles);
        if (actor == ActorBowie
            && state.Scratch.Action.Type == ActionAttack
            && enemyTaros
            && PhysicalAttack.EquippedWeapon(tables, BattlefieldGrid.CombatantAt(state, actor)) == ItemAchillesSword)
        {
            SetFlag(state, FlagAttackingTarosWithAchilles);
        }

        if (enemyTaros && !CheckFlag(state, FlagAttackingTarosWithAchilles))
        {
            // Spells, items and any other weapon never set the flag, so only Bowie's Achilles
            // attack avoids this toggle.
            frame.IneffectiveAttackToggle = -1;
        }
    }

    /// <summary>Whether the battle flag is set, FUN_000084de.</summary>
    private static bool CheckFlag(BattleState state, int flag) => Array.IndexOf(state.SetFlags, flag) >= 0;

    /// <summary>FUN_00004ce0: sets it and re-sorts, so the list always ends up ascending.</summary>
    private static void SetFlag(BattleState state, int flag)
    {
        if (CheckFlag(state, flag))
        {
            return;
        }

        // Sorting after the append keeps SetFlags ascending.
        int[] flags = state.SetFlags.Append(flag).ToArray();
        Array.Sort(flags);
        state.SetFlags = flags;
    }

    /// <summary>FUN_000063b2: clears the flag, removing every occurrence.</summary>
    private static void ClearFlag(BattleState state, int flag)
    {
        // Every copy of the flag goes, including duplicates.
        state.SetFlags = state.SetFlags.Where(f => f != flag).ToArray();
    }
}
