using System;
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Data;
using SF2.Core.Random;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Where <c>DetermineAttackPosition</c> found a square to stand on to attack from. X is 0xFF
/// when nothing in range was reachable.
/// </summary>
public readonly record struct AttackPosition(byte X, byte Y)
{
    public static AttackPosition None { get; } = new(0xFF, 0xFF);
    /// <summary>
    /// Only X is tested. DetermineAttackPosition sets both coordinates together.
    /// </summary>
    public bool IsNone => X == 0xFF;
}

/// <summary>
/// Targeting for the AI: choosing which combatants an enemy should attack and with what, and
/// the tables it prices its options against.
///
/// The item, the spell and the plain attack are priced in that order; for each, the
/// reachable targets are collected, then every reachable target is given a priority by the
/// difficulty's priority script.
/// </summary>
public static class Targeting
{
    private const int SpellNothing = 63;            // SPELL_NOTHING
    private const int SpellBlaze = 11;              // the lowest of the muddle's attack spells
    private const int SpellFreeze = 12;
    private const int SpellBolt = 13;
    private const int SpellBlast = 14;
    private const int SpellKaton = 27;
    private const int SpellRaijin = 28;
    private const int ItemNothingWord = 0x7F;       // the slot with nothing in it
    private const byte ItemNoUseSpell = 0xFF;       // an item that isn't used as a spell
    private const int SpellAuraLevel4 = 193;
    private const int SpellShine = 42;
    private const int SpellBurstRock = 25;
    private const int MapSize = 0x30;               // the grids are 48x48 cells
    // The byte loops are not modelled past radius 63.
    private const int MaxSupportedRange = 63;
    private const int FlagDifficulty1 = 78;
    private const int FlagDifficulty2 = 79;
    private const int PriorityScriptCount = 16;     // four difficulties of four
    private const int TerrainTypeMask = 0xF;
    private const int AiBitfieldTriggerRegionsMask = 0b11;
    private const int ResistanceMaskAll = 0xC0FF;
    private const int CombatantIndexMask = 0x7F;
    private const int AllySarah = 0x1;
    private const int ItemIndexMask = 0x7F;         // the item id under the flag word's high bit
    private const int PlayerSideFirst = 0x00;
    private const int PlayerSideLast = 0x1D;
    private const int EnemySideFirst = 0x80;
    private const int EnemySideLast = 0x9F;

    // The attack spells a muddled caster casts.
    private static bool IsMuddledAttackSpell(int index) =>
        index is >= /*S_BLAZE*/ 11 and <= /*S_BLAST*/ 14 or /*S_KATON*/ 27 or /*S_RAIJIN*/ 28;

    /// <summary>
    /// GetNextUsableAttackSpell.
    ///
    /// Walks the caster's spell slots from <paramref name="startSlot"/> and stops at the
    /// first one whose spell is cast as an attack: its index is not SPELL_NOTHING, a muddled
    /// caster (or one not on the enemy side) only takes the muddled attack spells, and the
    /// spell's kind is <see cref="SpellKind.Attack"/>.
    ///
    /// For the stopping slot it then picks the caster's highest level of that spell whose MP
    /// cost the caster can afford; if none is affordable the entry is SPELL_NOTHING.
    /// </summary>
    public static UsableAttackAction? GetNextUsableAttackSpell(BattleState state, BattleData data, int caster, int startSlot)
    {
        var combatant = BattlefieldGrid.CombatantAt(state, caster);
        bool muddled = IsConfused(combatant) || !BattlefieldGrid.IsEnemy(caster);
        for (int slot = startSlot; slot < combatant.Spells.Length; slot++)
        {
            int entry = EntryByte(combatant.Spells[slot]);
            int index = entry & 0b111111;
            if (index == SpellNothing) continue;
            if (muddled && !IsMuddledAttackSpell(index)) continue;
            var definition = data.Spells.Find(new SpellEntry((byte)entry));
            if (definition.Properties.Kind != SpellKind.Attack) continue;
            // The level returned may be SPELL_NOTHING when none is affordable. The slot is still
            // returned, and PrioritizeTargetsForAttackAiCommand then skips the spell step.
            return new UsableAttackAction(GetHighestUsableSpellLevel(data, combatant, entry, index), slot);
        }
        return null;
    }

    // The slot's entry byte: the spell index, with level - 1 in the two high bits.
    internal static int EntryByte(SpellSlot slot) => slot.Spell | ((slot.Level - 1) << 6);

    // From the slot's level down to the first, the first level the caster can afford;
    // SPELL_NOTHING when none is.
    private static int GetHighestUsableSpellLevel(BattleData data, Combatant caster, int entry, int index)
    {
        int mpAvailable = caster.Mp;

        // The entry's two high bits hold level - 1, so part counts down from the slot's level, and
        // candidate reattaches each lower level to the same index. Example: spell 13 at level 3 is
        // 13 | 2 << 6 = 141, which tries 141, 77, then 13.
        for (int part = (entry >> 6) & 3; part >= 0; part--)
        {
            int candidate = (part << 6) + index;
            var definition = data.Spells.Find(new SpellEntry((byte)candidate));
            if ((byte)mpAvailable >= definition.MpCost) return candidate; // found
        }
        return 63; // SPELL_NOTHING
    }

    /// <summary>
    /// GetNextUsableAttackItem.
    ///
    /// Walks the caster's item slots from <paramref name="startSlot"/>, skipping empty slots
    /// and items that are not used as a spell. The first remaining item decides the answer:
    /// unless it is equipped or a key item, nothing is returned; a muddled caster (or one not
    /// on the enemy side) only uses items that cast Blaze to Blast; and the item's spell must
    /// be of kind <see cref="SpellKind.Attack"/>.
    /// </summary>
    public static UsableAttackAction? GetNextUsableAttackItem(BattleState state, BattleData data, int caster, int startSlot)
    {
        var combatant = BattlefieldGrid.CombatantAt(state, caster);
        bool muddled = IsConfused(combatant) || !BattlefieldGrid.IsEnemy(caster);
        for (int slot = startSlot; slot < combatant.Items.Length; slot++)
        {
            int entry = ItemEntry.Word(combatant.Items[slot]);
            if (entry == ItemNothingWord) continue;
            var definition = data.Items[entry & ItemIndexMask];
            if (definition.UseSpell.Raw == ItemNoUseSpell) continue;
            // The 0x80 bit is tested through EnemySideFirst. ItemIndexMask strips that bit, so
            // equipped items still index the item table.
            if ((entry & EnemySideFirst) == 0 && (entry & 0x2000) == 0) return null; // neither equipped nor a key item ends the loop

            int spell = definition.UseSpell.Raw;
            if (muddled && (spell & 0b111111) is not (>= SpellBlaze and <= SpellBlast)) return null;
            if (data.Spells.Find(definition.UseSpell).Properties.Kind != SpellKind.Attack) return null;
            return new UsableAttackAction(entry, slot);
        }
        return null;
    }

    /// <summary>
    /// PopulateTargetsList.
    ///
    /// Fills <see cref="BattleScratch.Targets"/> with the battle-system indices a spell hits.
    /// <paramref name="target"/> is the combatant the cursor is over and
    /// <paramref name="spellEntry"/> the spell's entry byte.
    ///
    /// Aura Level 4 and Shine hit every combatant on the field of the target's side.
    /// Everything else walks the spell's area shapes around the target's position, from the
    /// spell's radius down to ring 0 (ring 1 for Burst Rock).
    /// </summary>
    public static void PopulateTargetsList(BattleState state, BattleData data, int target, int spellEntry)
    {
        // The list is cleared first, so a throw below leaves it empty rather than holding the
        // previous spell's victims.
        state.Scratch.Targets = [];

        var spell = data.Spells.Find(new SpellEntry((byte)spellEntry));

        // The full entry byte is compared, level bits included. So only these exact levels take
        // the whole-side path (193 is index 1 with level bits 3). Other levels of the same spells
        // walk the area shapes.
        if (spellEntry is SpellAuraLevel4 or SpellShine) // 193 and 42
        {
            state.Scratch.Targets = ListAllOfSide(state, enemies: BattlefieldGrid.IsEnemy(target));
            return;
        }

        if (spell.Radius >= data.Spells.AreaShapes.Length)
            throw new NotSupportedException($"PopulateTargetsList for a spell of radius {spell.Radius}: pt_SpellRanges holds {data.Spells.AreaShapes.Length} area shapes");
        if (spellEntry == SpellBurstRock && spell.Radius == 0)
            throw new NotSupportedException("PopulateTargetsList for Burst Rock with radius 0: the ROM's shape counter wraps");
        // Burst Rock's walk stops at ring 1, so ring 0 is left out.
        int lastRing = spellEntry == SpellBurstRock ? 1 : 0;

        var combatant = BattlefieldGrid.CombatantAt(state, target);
        var targets = new List<byte>();
        for (int radius = spell.Radius; radius >= lastRing; radius--)
            BattlefieldRanges.ApplyRing(state, data.Spells.AreaShapes[radius], combatant.X, combatant.Y, targets, markMovable: false);
        state.Scratch.Targets = targets.ToArray();
    }

    // Every combatant of one side that is on the field (X not 0xFF) and not downed.
    private static byte[] ListAllOfSide(BattleState state, bool enemies)
    {
        var targets = new List<byte>();
        int first = enemies ? EnemySideFirst : PlayerSideFirst, last = enemies ? EnemySideLast : PlayerSideLast;
        for (int index = first; index <= last; index++)
        {
            var combatant = BattlefieldGrid.CombatantAt(state, index);
            if ((byte)combatant.X == 0xFF) continue;   // off the field
            if (combatant.Hp == 0) continue;
            targets.Add((byte)index);
        }
        return targets.ToArray();
    }

    /// <summary>
    /// DetermineAttackPosition.
    ///
    /// Walks the squares around the target whose distance (the sum of the absolute legs) lies
    /// between <paramref name="minRange"/> and <paramref name="maxRange"/>, with byte
    /// arithmetic on the coordinates. A square whose movable and move-cost bytes are both zero
    /// is returned at once; otherwise the free, reachable square with the strictly lowest move
    /// cost is kept. <see cref="AttackPosition.None"/> when nothing qualifies.
    /// </summary>
    public static AttackPosition DetermineAttackPosition(BattleScratch grids, int targetX, int targetY, int maxRange, int minRange)
    {
        BattlefieldGrid.RequireCells(grids.TotalMoveCostGrid, nameof(grids.TotalMoveCostGrid));
        BattlefieldGrid.RequireCells(grids.MovableGrid, nameof(grids.MovableGrid));
        BattlefieldGrid.RequireCells(grids.OccupantGrid, nameof(grids.OccupantGrid));
        // The uint cast also rejects negative ranges. With maxR at most 63, offsets and distances
        // stay at most 64 in size. That is within sbyte, which Abs relies on. minRange is not
        // checked here.
        if ((uint)maxRange > MaxSupportedRange)
            throw new NotSupportedException($"DetermineAttackPosition with maximum range {maxRange}: the ROM's byte loops are not modelled above {MaxSupportedRange}");

        byte targetCol = (byte)targetX, targetRow = (byte)targetY;
        byte posCol = 0xFF, posRow = 0xFF, posMovement = 0xFF;

        // An off-field target (X or Y 0xFF) ends here with None. This is how
        // PopulateReachableTargetsList drops combatants that are not on the map.
        if (targetCol >= MapSize || targetRow >= MapSize) return new AttackPosition(posCol, posRow);

        byte maxR = (byte)maxRange, minR = (byte)minRange;
        byte x = (byte)-maxR;                                       // starts at -maximum
        while (true)
        {
            // Each column starts at its far edge, y = -(maxR - |x|), so |x| + |y| there equals
            // maxR and dist can start at maxR. Example maxR 2, x 0: y runs -2 to 2 with distances
            // 2, 1, 0, 1, 2.
            byte y = (byte)-(byte)(maxR - Abs(x));
            byte dist = maxR;
            while (true)
            {
                if (dist >= minR)                                    // below the caster's minimum: skipped
                {
                    // A negative offset wraps in byte addition to 0x80 or above, so the single <
                    // MapSize test also drops squares past the top or left edge. Example column 2
                    // with y = -3 gives 0xFF. Note that x moves the row and y the column.
                    byte tx = (byte)(targetCol + y), ty = (byte)(targetRow + x);
                    if (tx < MapSize && ty < MapSize)
                    {
                        int cell = ty * MapSize + tx;
                        int movable = grids.MovableGrid[cell] << 8 | grids.TotalMoveCostGrid[cell];
                        // This shortcut returns before the occupant check and the lowest-cost
                        // search.
                        if (movable == 0) return new AttackPosition((byte)tx, (byte)ty);
                        // Bit 15 (the movable byte's high bit) marks the square unreachable.
                        // posMovement starts at 0xFF, so a cost of 0xFF is never kept. Because the
                        // test is strictly lower, the first square found among equal costs wins.
                        if ((movable & 0b1000_0000_0000_0000) is 0 && (byte)movable < posMovement && grids.OccupantGrid[cell] == 0xFF)
                        {
                            posMovement = (byte)movable;             // the strict lowest
                            posCol = (byte)tx;
                            posRow = (byte)ty;
                        }
                    }
                }
                // dist is recomputed only after the step. The first square past maxR therefore
                // ends the column without being tested.
                y++; dist = (byte)(Abs(x) + Abs(y));
                if (dist > maxR) break;
            }
            if (x == maxR) break;
            x++;
        }
        return new AttackPosition(posCol, posRow);
    }

    private static byte Abs(byte value) => (sbyte)value < 0 ? (byte)-value : value;

    /// <summary>
    /// Flag 78 alone gives 1, 79 alone gives 2, and both give 3.
    /// </summary>
    public static int GetDifficulty(BattleState state) =>
        (Array.IndexOf(state.SetFlags, FlagDifficulty1) >= 0 ? 1 : 0)
        + (Array.IndexOf(state.SetFlags, FlagDifficulty2) >= 0 ? 2 : 0);

    /// <summary>
    /// CalculatePotentialDamage.
    ///
    /// Attack minus defence, 1 when the attack is not higher, scaled by the land effect of the
    /// defender's tile: 256/256 for setting 0, 230/256 for setting 1 and 205/256 otherwise.
    /// </summary>
    public static int CalculatePotentialDamage(BattleState state, TargetingData data, int attacker, int defender)
    {
        var attackerCombatant = BattlefieldGrid.CombatantAt(state, attacker);
        var defenderCombatant = BattlefieldGrid.CombatantAt(state, defender);
        int damage = attackerCombatant.Attack.Current > defenderCombatant.Defense.Current
            ? attackerCombatant.Attack.Current - defenderCombatant.Defense.Current
            : 1;
        // Example: attack 30 against defence 10 gives 20 at setting 0, 20 * 230 >> 8 = 17 at
        // setting 1, and 20 * 205 >> 8 = 16 otherwise. The floor of 1 scales down to 0 at settings
        // 1 and above.
        int efficiency = GetLandEffectSetting(state, data, defenderCombatant) switch { 0 => 0b1_0000_0000, 1 => 0b0_1110_0110, _ => 0b0_1100_1101 };
        return (damage * efficiency) >> 8;
    }

    // The land effect setting of the defender's tile for its move type.
    private static int GetLandEffectSetting(BattleState state, TargetingData data, Combatant defender)
    {
        if (!BattlefieldGrid.InField(defender.X, defender.Y))
            throw new NotSupportedException($"GetLandEffectSetting for combatant {defender.Index} at ({defender.X}, {defender.Y}), off the battlefield");
        const int moveTypes = 13;
        if (defender.MoveType >= moveTypes)
            throw new NotSupportedException($"GetLandEffectSetting for movetype {defender.MoveType}: the land effect table has {moveTypes} rows");
        byte tile = state.Scratch.Terrain[BattlefieldGrid.Cell(defender.X, defender.Y)];
        // Only the low four bits of the terrain byte pick the column.
        return data.LandEffects[defender.MoveType, tile & TerrainTypeMask].LandEffectSetting;
    }

    /// <summary>
    /// PrioritizeTargetsForAttackAiCommand.
    ///
    /// Builds the movement grids, then prices the caster's usable item, its usable spell and
    /// its plain attack in that order: for each, the reachable targets are collected and every
    /// one is given a priority. The plain attack is priced with SPELL_NOTHING.
    /// </summary>
    public static void PrioritizeTargetsForAttackAiCommand(BattleState state, TargetingData data, int attacker)
    {
        var scratch = RequireScratch(state);
        BuildMovementGrids(state, data, attacker);
        // The counts are zeroed first, so a skipped item or spell step leaves a count of 0 in the
        // scratch.
        scratch.ItemTargetCount = 0;
        scratch.SpellTargetCount = 0;
        scratch.AttackTargetCount = 0;

        // 1)  The item.
        if (GetNextUsableAttackItem(state, data.Battle, attacker, 0) is { } itemAction)
        {
            // The array is rebuilt before each step because BuildOpponentsTargetsArray at the end
            // of the previous step narrows it. The call at the end of the method rebuilds it once
            // more after pricing.
            BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
            GetTargetsReachableByItem(state, data.Battle, attacker, itemAction.Entry);
            if (scratch.ItemTargetCount != 0)
            {
                BuildOpponentsTargetsArray(state, attacker);
                scratch.ItemSlot = itemAction.Slot;
                // This keeps the item word's high byte and puts the use spell in the low byte.
                // CalculateTargetPriorityForAttack reads the spell from the low byte only.
                int word = (itemAction.Entry & ~0xFF) | data.Battle.Items[itemAction.Entry & 0x7F].UseSpell.Raw;
                // Priorities are computed from the last target down. Script 3 draws a random
                // number per call, so reversing the loop changes which target gets which draw. The
                // byte cast keeps only the low 8 bits, so a spell score of 300 is stored as 44.
                for (int i = scratch.ItemTargetCount - 1; i >= 0; i--)
                    scratch.ItemPriorities[i] = (byte)CalculateTargetPriorityForAttack(state, data, attacker, word, scratch.ItemTargets[i], scratch.ItemMovement[i]);
            }
        }

        // 2)  The spell.
        if (GetNextUsableAttackSpell(state, data.Battle, attacker, 0) is { } spell && spell.Entry != SpellNothing)
        {
            BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
            GetTargetsReachableBySpell(state, data.Battle, attacker, spell.Entry);
            if (scratch.SpellTargetCount != 0)
            {
                BuildOpponentsTargetsArray(state, attacker);
                scratch.Spell = spell.Entry;
                for (int i = scratch.SpellTargetCount - 1; i >= 0; i--)
                    scratch.SpellPriorities[i] = (byte)CalculateTargetPriorityForAttack(state, data, attacker, spell.Entry, scratch.SpellTargets[i], scratch.SpellMovement[i]);
            }
        }

        // 3)  The plain attack, always.
        BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
        GetTargetsReachableByAttack(state, data.Battle, attacker);
        if (scratch.AttackTargetCount == 0) return;            // nothing in range
        BuildOpponentsTargetsArray(state, attacker);
        for (int i = scratch.AttackTargetCount - 1; i >= 0; i--)
            scratch.AttackPriorities[i] = (byte)CalculateTargetPriorityForAttack(state, data, attacker, SpellNothing, scratch.AttackTargets[i], scratch.AttackMovement[i]);

        BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
    }

    // Occupant grid, move costs and movement arrays for the attacker.
    private static void BuildMovementGrids(BattleState state, TargetingData data, int attacker)
    {
        var combatant = BattlefieldGrid.CombatantAt(state, attacker);
        BattlefieldOccupancy.UpdateOccupiedByOpponents(state, attacker, set: true);
        BattlefieldMovement.PopulateMoveCostsTable(state.Scratch.MoveCosts, data.LandEffects, combatant.MoveType);
        int range = combatant.Move.Current * 2;
        BattlefieldMovement.BuildMovementArrays(state.Scratch.TotalMoveCostGrid, state.Scratch.MovableGrid,
            state.Scratch.Terrain, state.Scratch.MoveCosts, range, combatant.X, combatant.Y);
        // The opponents' marks are cleared again after the movement arrays are built, so the
        // tests that follow see the grid without the wide marking made at the start.
        if ((attacker & EnemySideFirst) != 0) BattlefieldOccupancy.UpdateOccupiedByAllies(state, set: false);
        else BattlefieldOccupancy.UpdateOccupiedByEnemies(state, set: false);
    }

    /// <summary>
    /// The flag is true exactly when playersAreTargets in PopulateReachableTargetsList is false.
    /// </summary>
    private static void BuildOpponentsTargetsArray(BattleState state, int attacker)
        => BattlefieldRanges.BuildTargetsArray(state, BattlefieldGrid.IsEnemy(attacker) == IsConfused(BattlefieldGrid.CombatantAt(state, attacker)));

    // A plain attack is priced against the target alone; a spell against everyone it hits.
    private static int CalculateTargetPriorityForAttack(BattleState state, TargetingData data, int attacker, int spellWord, int target, int movement)
    {
        if ((spellWord & 0xFF) == SpellNothing)
            return AdjustTargetPriorityForAttackByDifficulty(state, data, attacker, target, movement);

        PopulateTargetsList(state, data.Battle, target, spellWord & 0xFF);
        // With no victims the priority is 0, and unlike a scored target no random number is drawn.
        if (state.Scratch.Targets.Length == 0) return 0;
        return AdjustTargetPriorityForSpellByDifficulty(state, data, attacker, spellWord, movement);
    }

    // The priority script: the enemy's AI field (2 for the others) plus four per difficulty.
    private static int PriorityScriptIndex(BattleState state, Combatant attacker, int enemyMask)
    {
        // The attack path masks the AI field with 0xF and the spell path with 0b11. Example: AI
        // field 1 at difficulty 2 gives index 9. Non-enemies get 2, 6, 10 or 14.
        int index = BattlefieldGrid.IsEnemy(attacker.Index)
            ? (attacker.Activation >> 12 /*AI_SHIFT*/) & TerrainTypeMask & enemyMask
            : /*TargetPriorityScript4_01*/ 2;
        index += GetDifficulty(state) * 4;
        // With the 0xF mask, an AI field of 4 or more at difficulty 3 reaches 16 and throws. The
        // spell path's maximum is 3 + 12 = 15.
        if (index >= PriorityScriptCount) throw new NotSupportedException($"target priority script index {index}: pt_TargetPriorityScripts has {PriorityScriptCount} entries");
        return index;
    }

    private static int AdjustTargetPriorityForAttackByDifficulty(BattleState state, TargetingData data, int attacker, int defender, int movement)
    {
        var combatant = BattlefieldGrid.CombatantAt(state, attacker);
        int damage = CalculatePotentialDamage(state, data, attacker, defender);
        int index = PriorityScriptIndex(state, combatant, TerrainTypeMask);
        int hitpoints = RemainingHpAfter(state, defender, damage);
        return RunPriorityScript(state, data, index, attacker, defender, hitpoints, movement);
    }

    // The sum of the script's priorities over every combatant the spell hits, folded to 16 bits.
    private static int AdjustTargetPriorityForSpellByDifficulty(BattleState state, TargetingData data, int attacker, int spellWord, int movement)
    {
        var combatant = BattlefieldGrid.CombatantAt(state, attacker);
        int index = PriorityScriptIndex(state, combatant, 0b11);
        int score = 0;
        // An enemy's high byte comes from its Activation word, a non-enemy's from the spell word.
        // The power lookup below reads only the low byte.
        int default_ = BattlefieldGrid.IsEnemy(attacker)
            ? (combatant.Activation & 0xFF00) | (spellWord & 0xFF)
            : spellWord & 0xFFFF;
        foreach (byte victim in state.Scratch.Targets.ToArray())
        {
            int entered = AdjustSpellPowerForResistance(state, data, victim, default_);
            int hitpoints = RemainingHpAfter(state, victim, entered);
            score += RunPriorityScript(state, data, index, attacker, victim, hitpoints, movement);
        }
        // The caller keeps only the low byte of this sum.
        return score & 0xFFFF;
    }

    private static int RemainingHpAfter(BattleState state, int target, int damage)
    {
        int hp = BattlefieldGrid.CombatantAt(state, target).Hp;
        // The result is clamped at 0, so any lethal amount counts as a kill in the scripts.
        return hp >= damage ? hp - damage : 0;
    }

    // The spell's power, lowered by a quarter, halved or raised by a quarter by the target's resistance.
    private static int AdjustSpellPowerForResistance(BattleState state, TargetingData data, int target, int spellWord)
    {
        int resistance = GetResistanceToSpell(state, data, target, spellWord);
        int power = data.Battle.Spells.FindForTargetPriority(new SpellEntry((byte)spellWord)).Power;
        // Example power 20: 15 at resistance 1, 10 at 2, 25 at 3, and unchanged at 0. The quarter
        // rounds down, so power 6 at resistance 1 gives 5.
        int quarter = power >> 2;
        if (resistance == 1) power -= quarter;
        if (resistance == 2) power >>= 1;
        if (resistance == 3) power += quarter;
        return power;
    }

    // The two resistance bits of the spell's element, rotated out of the target's resistance word.
    private static int GetResistanceToSpell(BattleState state, TargetingData data, int target, int spellWord)
    {
        int element = data.SpellElements.At(spellWord);
        int resistance = BattlefieldGrid.CombatantAt(state, target).Resistance.Current & ResistanceMaskAll;
        element &= TerrainTypeMask;
        // This is a 16-bit rotate right by the element (0 to 15), with PriorityScriptCount serving
        // as the width. Example: element 4 and resistance 0x0030 give 3. Bits 8 to 13 are cleared
        // by the mask, so elements 8 to 12 read 0, and element 15 pairs bit 15 with bit 0.
        int rotated = ((resistance >> element) | (resistance << (PriorityScriptCount - element))) & 0xFFFF;
        return rotated & 3;
    }

    private static int RunPriorityScript(BattleState state, TargetingData data, int index, int attacker, int defender, int remaining, int movement)
    {
        // Script 3 runs only at index 2, so a non-enemy uses it only at difficulty 0. At 6 a
        // non-enemy gets script 1, and at 10 or 14 script 2. Indices 1, 5 and 8 to 15 all fall to
        // script 2.
        return index switch
        {
            0 or 4 or 6 => TargetPriorityScript1(state, data, attacker, defender, remaining),
            2 => TargetPriorityScript3(state, remaining, movement),
            3 or 7 => TargetPriorityScript4(state, defender, remaining),
            _ => TargetPriorityScript2(state, data, attacker, defender, remaining),
        };
    }

    // One, plus fifteen for a kill and two for the last target.
    private static int TargetPriorityScript1(BattleState state, TargetingData data, int attacker, int defender, int remaining)
    {
        int priority = 1;
        // TerrainTypeMask is 15 here, the kill bonus.
        if (remaining == 0) priority += TerrainTypeMask;
        int lastTarget = LastTarget(state, attacker);
        if (lastTarget == defender) priority += 2;
        return AdjustTargetPriority(state, data, attacker, defender, lastTarget, priority);
    }

    // Script 1 plus one each for the target's HP and maximum HP against the remaining HP.
    private static int TargetPriorityScript2(BattleState state, TargetingData data, int attacker, int defender, int remaining)
    {
        int priority = 1;
        if (remaining == 0) priority += TerrainTypeMask;
        var target = BattlefieldGrid.CombatantAt(state, defender);
        // Both tests pass when remaining is 0, so a kill adds 15 + 2 in this script. Example: Hp
        // 20 with remaining 5 adds one, since 20 is not below 15. The product is cut to 16 bits
        // before comparing.
        if (!(target.Hp < (ushort)(remaining * 3))) priority++;
        if (!(target.HpMax < (ushort)(remaining * 5))) priority++;
        int lastTarget = LastTarget(state, attacker);
        if (lastTarget == defender) priority += 2;
        return AdjustTargetPriority(state, data, attacker, defender, lastTarget, priority);
    }

    // Mostly the nearest target; one time in three the kill.
    private static int TargetPriorityScript3(BattleState state, int remaining, int movement)
    {
        // A number is drawn on every call, so each scored target consumes the AI random stream.
        if (GenerateRandomNumberUnder(state, 3) is not 0)
        {
            // The cost is doubled in a byte. Movement 4 scores 18 - 8 + 1 = 11, movement 9 or more
            // scores 1, and 128 or more wraps.
            int twice = (byte)(movement + movement);
            return (18 >= twice ? 18 - twice : 0) + 1;
        }
        return 1 + (remaining == 0 ? TerrainTypeMask : 0);
    }

    private static int TargetPriorityScript4(BattleState state, int defender, int remaining)
    {
        int priority = 1;
        if (remaining == 0) priority += TerrainTypeMask;
        if (!(BattlefieldGrid.CombatantAt(state, defender).HpMax < (ushort)(remaining * 5))) priority++;
        return priority;
    }

    // Draws until the number is below the limit; 0 for a limit below two.
    private static int GenerateRandomNumberUnder(BattleState state, byte limit)
    {
        while (true)
        {
            byte drawn = Sf2Random.DrawAi(state);
            // The draw comes before the limit test, so limits 0 and 1 still consume one. Limits
            // above 128 also give 0, because limit - 1 reads negative as sbyte.
            if (limit == 1 || (sbyte)(byte)(limit - 1) < 0) return 0;
            if (drawn < limit) return drawn;
        }
    }

    // AI_LAST_TARGET_TABLE, indexed by the attacker's combatant index.
    private static int LastTarget(BattleState state, int attacker)
    {
        // Only the low seven bits index the table, so enemy 0x85 reads entry 5, the same entry as
        // combatant 5.
        int index = attacker & CombatantIndexMask;
        if (index >= state.Ai.LastTarget.Length)
            throw new NotSupportedException($"AI_LAST_TARGET_TABLE read at index {index}: the table holds {state.Ai.LastTarget.Length} entries");
        return state.Ai.LastTarget[index];
    }

    // For an attacker that is neither an enemy nor muddled, the class score of the defender
    // (its class, else its spell power) is added: the mage table when the last target is 1,
    // otherwise the table for the attacker's move type.
    private static int AdjustTargetPriority(BattleState state, TargetingData data, int attacker, int defender, int lastTarget, int priority)
    {
        if (BattlefieldGrid.IsEnemy(attacker)) return priority;
        var combatant = BattlefieldGrid.CombatantAt(state, attacker);
        if (IsConfused(combatant)) return priority;
        var target = BattlefieldGrid.CombatantAt(state, defender);
        // A defender with neither a class nor a spell power throws rather than scoring.
        int movementClass = target.Class ?? target.SpellPower ?? throw new InvalidOperationException($"combatant {defender} has neither a class nor a spell power");
        // Only a last target of exactly 1 selects the mage table.
        int classScore = lastTarget == 1 ? data.PriorityAdjustments.ForMage(movementClass) : data.PriorityAdjustments.For(combatant.MoveType, movementClass);
        return priority + classScore;
    }

    /// <summary>
    /// GetTargetsReachableByAttack: the targets the attacker can reach with its attack range.
    /// </summary>
    public static void GetTargetsReachableByAttack(BattleState state, BattleData data, int attacker)
    {
        var scratch = RequireScratch(state);
        var combatant = BattlefieldGrid.CombatantAt(state, attacker);
        var (maxRange, minRange) = BattlefieldRanges.AttackRange(data, combatant);
        scratch.AttackTargetCount = PopulateReachableTargetsList(state, attacker, maxRange, minRange, scratch.AttackTargets, scratch.AttackMovement);
    }

    /// <summary>
    /// GetTargetsReachableBySpell: the targets the attacker can reach with the spell's range.
    /// </summary>
    public static void GetTargetsReachableBySpell(BattleState state, BattleData data, int attacker, int spellEntry)
    {
        var scratch = RequireScratch(state);
        var spell = data.Spells.Find(new SpellEntry((byte)spellEntry));
        scratch.SpellTargetCount = PopulateReachableTargetsList(state, attacker, spell.MaxRange, spell.MinRange, scratch.SpellTargets, scratch.SpellMovement);
    }

    /// <summary>
    /// GetTargetsReachableByItem: the targets the attacker can reach with the range of the
    /// spell the item casts.
    /// </summary>
    public static void GetTargetsReachableByItem(BattleState state, BattleData data, int attacker, int itemEntry)
    {
        var scratch = RequireScratch(state);
        var item = data.Items[itemEntry & ItemIndexMask];
        var spell = data.Spells.Find(item.UseSpell);
        scratch.ItemTargetCount = PopulateReachableTargetsList(state, attacker, spell.MaxRange, spell.MinRange, scratch.ItemTargets, scratch.ItemMovement);
    }

    // Every opponent not downed that has a square to attack it from, with that square's move cost.
    private static int PopulateReachableTargetsList(BattleState state, int actor, int maxRange, int minRange, byte[] targets, byte[] movement)
    {
        BattleScratch scratch = state.Scratch;
        bool playersAreTargets = BattlefieldGrid.IsEnemy(actor) != IsConfused(BattlefieldGrid.CombatantAt(state, actor));
        int lastSlot = playersAreTargets ? PlayerSideLast : EnemySideLast;
        int count = 0;
        for (int slot = playersAreTargets ? PlayerSideFirst : EnemySideFirst; slot <= lastSlot; slot++)
        {
            var target = BattlefieldGrid.CombatantAt(state, slot);
            // Downed targets are skipped here. Off-field ones drop out through
            // DetermineAttackPosition returning None.
            if (target.Hp == 0) continue;
            AttackPosition position = DetermineAttackPosition(scratch, target.X, target.Y, maxRange, minRange);
            if (position.IsNone) continue;
            // 0x30 is MapSize's value. The check runs before the write, so a 49th reachable target
            // throws.
            if (count >= 0x30) throw new NotSupportedException($"more than {MapSize} reachable targets");
            targets[count] = (byte)slot;
            movement[count] = scratch.TotalMoveCostGrid[BattlefieldGrid.Cell(position.X, position.Y)];
            count++;
        }
        return count;
    }

    /// <summary>
    /// Both Muddle fields must be set for a combatant to count as confused.
    /// </summary>
    internal static bool IsConfused(Combatant c) => c.Status.Muddle != 0 && c.Status.Muddle2;

    private static AiTargetingScratch RequireScratch(BattleState state) =>
        state.Scratch.AiTargeting ?? throw new InvalidOperationException(
            "the AI targeting scratch is not projected; declare ProjectionScope.AiTargeting");
}
