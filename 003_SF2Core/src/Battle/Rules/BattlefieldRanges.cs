using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// The grid's next occupants (BattleSetupTargetsArray, battles_1.asm:1561-1646) and
/// the range fills that read them (BldThrowWpn_AddWeaponRangeToGrid,
/// monsters2.asm:2473-2527; BuildRangeFromOccupants, battles_1.asm:1547-1559;
/// track-h/docs/move_range.md (corrects ram.asm)).
/// </summary>
public static class BattlefieldRanges
{
    /// <summary>ENEMY_BRASS_GUNNER's class byte (EnemyTypes.inc, battlestats.inc).</summary>
    private const int BrassGunnerClass = 22;
    /// <summary>RANGE_ENEMY_32, the Kraken's arm enemy (EnemyTypes.inc).</summary>
    private const int KrakenArmEnemy = 59;
    /// <summary>ENEMY_KRAKENS_HEAD.</summary>
    private const int KrakenHeadEnemy = 87;
    /// <summary>The weapon item slot's nothing byte (ItemDefinitions.inc:9).</summary>
    private const int ItemNothing = 0x7F;

    /// <summary>
    /// The attack range grid: the grids reset, the attacker's opponents as the
    /// targets array, then the rings from the attack's maximum range down to its
    /// minimum around the attacker.
    /// </summary>
    public static void BuildAttackRangeGrid(BattleState state, BattleData data, int attacker)
    {
        Combatant combatant = BattlefieldGrid.CombatantAt(state, attacker);
        // Clearing comes first because the rings read the occupant grid that BuildTargetsArray
        // refills.
        ClearForRanges(state);
        // An ally attacker targets the enemy side, and an enemy attacker targets the allies.
        BuildTargetsArray(state, !BattlefieldGrid.IsEnemy(attacker));
        (int max, int min) = AttackRange(data, combatant);
        ApplyRings(state, data.Spells.AreaShapes, combatant.X, combatant.Y, max, min);
    }

    /// <summary>
    /// The spell range grid: the grids reset, the caster's own side as the targets
    /// array when the spell targets teammates and the other side otherwise, then the
    /// spell's rings around the caster.
    /// </summary>
    public static void BuildSpellRangeGrid(BattleState state, BattleData data, int caster, int spellEntry)
    {
        Combatant combatant = BattlefieldGrid.CombatantAt(state, caster);
        ClearForRanges(state);
        SpellDefinition spell = data.Spells.Find(new SpellEntry((byte)spellEntry));
        bool teammates = spell.Properties.TargetsTeammates;
        // An ally casting a teammate spell gets the ally side (false), while an enemy casting one
        // gets the enemy side (true).
        BuildTargetsArray(state, BattlefieldGrid.IsEnemy(caster) ? teammates : !teammates);
        ApplyRings(state, data.Spells.AreaShapes, combatant.X, combatant.Y, spell.MaxRange, spell.MinRange);
    }

    /// <summary>
    /// The give range (GiveAction_BuildGrid_TrackTargets, battles_3.asm:1898): the
    /// grids reset, the actor's side as the targets array, and the one ring.
    /// </summary>
    internal static void BuildGiveRange(
        BattleState state, bool enemyActor, SpellAreaShape ring1, int originX, int originY)
    {
        ClearForRanges(state);
        BuildTargetsArray(state, enemyActor);
        var targets = new List<byte>();
        // The give range uses one ring only; there are no max or min bounds.
        ApplyRing(state, ring1, originX, originY, targets, markMovable: true);
        state.Scratch.Targets = targets.ToArray();
    }

    private static void ClearForRanges(BattleState state)
    {
        RequireGrids(state);
        Array.Fill(state.Scratch.OccupantGrid, BattlefieldGrid.NoOccupant);
        Array.Fill(state.Scratch.TotalMoveCostGrid, BattlefieldGrid.Unset);
        Array.Fill(state.Scratch.MovableGrid, BattlefieldGrid.Unset);
        // Targets are emptied here, so a range that throws in ApplyRings leaves no stale targets.
        state.Scratch.Targets = Array.Empty<byte>();
    }

    private static void RequireGrids(BattleState state)
    {
        // All four grids are checked before any fill, so a wrongly sized grid throws with nothing
        // changed.
        BattlefieldGrid.RequireCells(state.Scratch.OccupantGrid, nameof(state.Scratch.OccupantGrid));
        BattlefieldGrid.RequireCells(state.Scratch.TotalMoveCostGrid, nameof(state.Scratch.TotalMoveCostGrid));
        BattlefieldGrid.RequireCells(state.Scratch.MovableGrid, nameof(state.Scratch.MovableGrid));
        BattlefieldGrid.RequireCells(state.Scratch.Terrain, nameof(state.Scratch.Terrain));
    }

    /// <summary>
    /// BattleSetupTargetsArray (battles_1.asm:1561-1646): the occupant grid reset,
    /// then every living non-neutral combatant of the chosen side stamped on its cell.
    /// </summary>
    internal static void BuildTargetsArray(BattleState state, bool enemySide)
    {
        byte[] cells = state.Scratch.OccupantGrid;
        Array.Fill(cells, BattlefieldGrid.NoOccupant);
        AddToTargetsArray(state, enemySide);
    }

    /// <summary>The spell grid's side split (battlemagic.asm:1278-1288).</summary>
    internal static void BuildTargetsArrayWithAllCombatants(BattleState state)
    {
        BuildTargetsArray(state, enemySide: false);
        // Allies are stamped first, so an enemy sharing a cell with an ally overwrites it.
        AddToTargetsArray(state, enemySide: true);
    }

    private static void AddToTargetsArray(BattleState state, bool enemySide)
    {
        byte[] cells = state.Scratch.OccupantGrid;
        int first = enemySide ? 0x80 : 0;
        int last = enemySide ? 0x9F : 29;
        for (int index = first; index <= last; index++)
        {
            Combatant record = BattlefieldGrid.CombatantAt(state, index);
            // The alive gate.
            if (record.Hp == 0) continue;
            if ((record.Activation & BattlefieldGrid.NeutralActivationMask) != 0) continue;
            if (!BattlefieldGrid.InField(record.X, record.Y)) continue;
            // The index is stored as a byte, and 0xFF is never a valid index, so NoOccupant stays
            // distinct from any occupant.
            cells[BattlefieldGrid.Cell(record.X, record.Y)] = (byte)index;
        }
    }

    /// <summary>
    /// DetermineWeaponRangeBounds (monsters2.asm:1108-1169): the equipped weapon's
    /// bounds if the combatant has one, else the class or enemy-type defaults
    /// (monsters2.asm:1142-1155).
    /// </summary>
    internal static (int Max, int Min) AttackRange(BattleData data, Combatant combatant)
    {
        // An equipped weapon's bounds override every default, including the Brass Gunner's and the
        // Kraken parts'.
        if (EquippedWeapon(data, combatant) is { } slot)
        {
            ItemDefinition weapon = data.Items[slot];
            return (weapon.MaxRange, weapon.MinRange);
        }
        if (!BattlefieldGrid.IsEnemy(combatant.Index))
            return combatant.Class == BrassGunnerClass ? (2, 1) : (1, 1);
        if (combatant.EnemyType == KrakenArmEnemy) return (2, 1);
        if (combatant.EnemyType == KrakenHeadEnemy) return (3, 1);
        return (1, 1);
    }

    /// <summary>
    /// The first equipped slot holding a weapon
    /// (CheckForCoiledSword/CheckForLunarWand, monsters2.asm:3917-3971).
    /// </summary>
    internal static int? EquippedWeapon(BattleData data, Combatant combatant)
    {
        // The first equipped weapon in slot order wins; equipped items that are not weapons are
        // skipped.
        foreach (ItemSlot slot in combatant.Items)
        {
            if (!slot.Equipped) continue;
            // The nothing byte is tested before data.Items is indexed by it.
            if (slot.Item == ItemNothing) continue;
            if (data.Items[slot.Item].IsWeapon) return slot.Item;
        }
        return null;
    }

    /// <summary>
    /// The rings from max down to min (pt_SpellRanges), collecting every living
    /// occupant they cover as the targets.
    /// </summary>
    private static void ApplyRings(
        BattleState state, ImmutableArray<SpellAreaShape> shapes, int originX, int originY, int max, int min)
    {
        // When min equals max, exactly one ring is applied.
        if (min > max)
            throw new NotSupportedException(
                $"A range with minimum {min} above its maximum {max}: the ROM's ring count runs off pt_SpellRanges");
        if (max >= shapes.Length)
            throw new NotSupportedException(
                $"A range of {max}: pt_SpellRanges holds {shapes.Length} area shapes");
        var targets = new List<byte>();
        // Rings run outer first, so max 2 and min 1 apply ring 2 and then ring 1. Targets keep
        // that order and are not de-duplicated.
        for (int ring = max; ring >= min; ring--)
            ApplyRing(state, shapes[ring], originX, originY, targets, markMovable: true);
        state.Scratch.Targets = targets.ToArray();
    }

    /// <summary>
    /// One ring around the origin: each in-field cell not obstructed is marked
    /// reachable when asked, and a living occupant on it is added to the targets.
    /// </summary>
    internal static void ApplyRing(
        BattleState state, SpellAreaShape shape, int originX, int originY, List<byte> targets, bool markMovable)
    {
        // A negative origin marks nothing and adds no target.
        if (originX < 0 || originY < 0) return;
        byte[] terrain = state.Scratch.Terrain;
        byte[] totalMoveCosts = state.Scratch.TotalMoveCostGrid;
        byte[] movable = state.Scratch.MovableGrid;
        byte[] occupants = state.Scratch.OccupantGrid;
        foreach ((sbyte dx, sbyte dy) in shape.Offsets)
        {
            int x = originX + dx;
            int y = originY + dy;
            if (!BattlefieldGrid.InField(x, y)) continue;
            int cell = BattlefieldGrid.Cell(x, y);
            // An obstructed cell stays unmarked, but an occupant standing on it can still become a
            // target.
            if (markMovable && terrain[cell] != BattlefieldGrid.Obstructed)
            {
                // Zero in both grids marks a cell as in range, as opposed to 0xFF for unset.
                totalMoveCosts[cell] = 0;
                movable[cell] = 0;
            }
            byte occupant = occupants[cell];
            if (occupant == BattlefieldGrid.NoOccupant) continue;
            // An occupant whose hp has dropped to 0 stays on the grid but is not a target.
            if (BattlefieldGrid.CombatantAt(state, occupant).Hp == 0) continue;
            targets.Add(occupant);
        }
    }
}
