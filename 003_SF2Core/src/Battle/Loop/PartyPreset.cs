using System;
using System.Linq;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;

namespace SF2.Core.Battle.Loop;

// The shared pre-battle party: this presets the state's allies to a party
// derived from the battle. Each ally is rebuilt from its class growth block
// (level 1) and levelled through the production LevelUp.Apply to the higher
// of its start level rule and the battle level, promoting on the way where
// its class promotes. A weapon is equipped: the strongest weapon the ally
// can equip within battle level squared x 10 gold, ties to the lowest item
// index, displacing an existing weapon. Finally HP and MP are full, status
// is cleared and EXP is zero.
public static class PartyPreset
{
    // The RNG seed used while the fixed party is built.
    public const ushort PresetSeed = 0x5F2D;

    // The base class promotes at level 20.
    public const int PromoteAt = 20;

    // A base class that cannot promote stops at level 40.
    private const int UnpromotedCap = 40;

    // The highest battle level.
    private const int BattleLevelCap = 60;

    // Enemies at level 99 do not count towards the battle level.
    private const int EnemyLevelNoExp = 99;

    // BSWEP2: the best weapon the ally can equip costs at most
    // level x level x 10 gold.
    private const int WeaponPricePerLevelSquared = 10;

    // The first promoted class index.
    private const int ClassFirstPromoted = 12;

    // A promoted class's levels count on top of the base class's 20.
    private const int ExtraLevelForPromoted = 20;

    // ST_Char_Set's spell initializer: 4 full slots of NOTHING(63) at level 1.
    private const int SpellNothing = 63;
    private const int ItemNothing = 127;
    private const int SpellSlots = 4;
    private const int ItemSlots = 4;
    private const int LevelUpArgumentsSize = 8;

    // The battle's average rule: the enemy list's levels other than 99,
    // sorted ascending; level = ceil(count*3/4)-th smallest, clamped to
    // [1, 60]; 1 when no enemy counts.
    public static int BattleLevel(BattleSessionData data, int battle)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Setups.IsDefaultOrEmpty || data.EnemyDefinitions.IsDefaultOrEmpty)
            throw new InvalidOperationException(
                "PartyPreset needs the battle setups and enemy definitions (part B of the battle data)");
        if (battle < 0 || battle >= data.Setups.Length)
            throw new ArgumentOutOfRangeException(
                nameof(battle), battle, $"there are battles 0 to {data.Setups.Length - 1}");
        // An enemy index outside the definitions throws here rather than being skipped.
        int[] levels = data.Setups[battle].Enemies
                           .Select(e => (int)data.EnemyDefinitions[e.EnemyIndex].Level)
                           .Where(level => level != EnemyLevelNoExp)
                           .Order()
                           .ToArray();
        if (levels.Length == 0)
            return 1;
        // Picks the ceil(count*3/4)-th smallest level as a zero-based index: 5 levels give
        // (15+3)/4-1 = 3, the 4th smallest; 1 level gives index 0.
        int index = (levels.Length * 3 + 3) / 4 - 1;
        return Math.Clamp(levels[index], 1, BattleLevelCap);
    }

    // The preset party. `level` overrides the derived battle level.
    // `start` is not modified; the RNG and the level-up scratch buffer of
    // the copy are restored after the build.
    public static BattleState Apply(BattleState start, BattleSessionData data, int? level = null)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(data);
        int battle = start.Battle ?? throw new ArgumentException(
            "the state has no battle number", nameof(start));
        // An explicit level skips BattleLevel and its data checks, and is not clamped to 60.
        int battleLevel = level ?? BattleLevel(data, battle);
        if (battleLevel < 1)
            throw new ArgumentOutOfRangeException(
                nameof(level), battleLevel, "the party level must be at least 1");
        // The fixed seed makes the build the same whatever RNG the start state holds; restoring
        // the saved RNG afterwards means the returned state keeps the start's random stream.
        BattleState state = BattleStateCopy.Clone(start);
        RngState rng = state.Rng;
        byte[] scratch = state.Scratch.LevelUpResult;
        state.Rng = new RngState(PresetSeed, 0);
        state.Scratch.LevelUpResult = new byte[LevelUpArgumentsSize];
        try
        {
            foreach (Combatant ally in state.Combatants)
            {
                // Enemies and allies with index 30 or more keep their state unchanged.
                if (ally.Side != Side.Ally || ally.Index >= 30)
                    continue;
                Build(state, data, ally, battleLevel);
            }
        }
        finally
        {
            state.Rng = rng;
            state.Scratch.LevelUpResult = scratch;
        }
        return state;
    }

    // The level an ally is built to: its start level (plus 20 for a
    // promoted class) or the battle level, whichever is higher; a base
    // class without a promotion stops at level 40.
    public static int TargetLevel(BattleSessionData data, int allyIndex, int battleLevel)
    {
        AllyStartData start = data.Battle.Allies[allyIndex].Start;
        // A promoted class's start level counts on top of 20: start level 5 in class 12 or above
        // gives a floor of 25.
        int promotedFloor = start.Level + (start.Class >= ClassFirstPromoted
            ? ExtraLevelForPromoted : 0);
        int target = Math.Max(promotedFloor, battleLevel);
        // Example: battle level 50 for a base class with no promotion gives 40; a base class that
        // promotes is not capped.
        if (start.Class < ClassFirstPromoted && target > ExtraLevelForPromoted
            && PromotedClass(data.Battle.Classes, start.Class) < 0)
            target = Math.Min(target, UnpromotedCap);
        return target;
    }

    // Rebuilds one ally: reset to level 1, levelled (and promoted) to its
    // target level, armed, healed.
    private static void Build(BattleState state, BattleSessionData data, Combatant ally, int battleLevel)
    {
        AllyStartData start = data.Battle.Allies[ally.Index].Start;
        // An ally with no start level is left as it is: no reset, weapon or heal.
        if (start.Level <= 0)
            return;
        int target = TargetLevel(data, ally.Index, battleLevel);
        Reset(state, data, ally, start.Class);
        if (start.Class >= ClassFirstPromoted)
        {
            // Promoted levels restart at 1, so target 25 means level 5; a target of 21 or less
            // leaves it at level 1.
            LevelTo(state, data, ally, target - ExtraLevelForPromoted);
        }
        else
        {
            // The base class is levelled to at most 20 before any promotion.
            LevelTo(state, data, ally, Math.Min(target, ExtraLevelForPromoted));
            if (target > ExtraLevelForPromoted)
            {
                int promotedClass = PromotedClass(data.Battle.Classes, start.Class);
                if (promotedClass >= 0)
                {
                    Promote(state, data, ally, promotedClass);
                    // Promotion resets the level to 1, so target 33 means base level 20, then
                    // promoted level 13.
                    LevelTo(state, data, ally, target - ExtraLevelForPromoted);
                }
                else
                {
                    // Without a promotion the base class keeps levelling past 20, up to 40.
                    LevelTo(state, data, ally, Math.Min(target, UnpromotedCap));
                }
            }
        }
        // The weapon goes on before stats are re-derived so they include it, and HP/MP are filled
        // only after that so they match the final maxima.
        GiveWeapon(state, data, ally, battleLevel);
        DerivedStats.UpdateCombatantStats(state, ally.Index, data.Battle.Items);
        ally.Hp = ally.HpMax;
        ally.Mp = ally.MpMax;
        ally.Status = StatusEffects.None;
        ally.Exp = 0;
    }

    // The birth values: the class, level 1, no EXP, the growth block's
    // start values and 4 NOTHING(63) level-1 spell slots.
    private static void Reset(BattleState state, BattleSessionData data, Combatant ally, int classIndex)
    {
        ClassGrowth growth = data.Battle.FindGrowthBlock(ally.Index, classIndex)
            ?? throw new NotSupportedException(
                $"PartyPreset: ally {ally.Index} has no growth block for class {classIndex}");
        ally.Class = classIndex;
        ally.Level = 1;
        ally.Exp = 0;
        ally.HpMax = ally.Hp = growth.Hp.Start;  // ST_Load_Char takes the start value outright
        ally.MpMax = ally.Mp = growth.Mp.Start;
        ally.Attack = new Stat(growth.Att.Start, growth.Att.Start);
        ally.Defense = new Stat(growth.Def.Start, growth.Def.Start);
        ally.Agility = new Stat(growth.Agi.Start, growth.Agi.Start);
        ally.Spells = Enumerable.Repeat(new SpellSlot((byte)SpellNothing, 1), SpellSlots).ToArray();
        SetClassFields(ally, data.Battle.Classes.Definitions[classIndex]);
        // Derives the stats from the fresh start values before any level-up reads them.
        DerivedStats.UpdateCombatantStats(state, ally.Index, data.Battle.Items);
    }

    // The promoted class's start block: level 1, no EXP, the class's own
    // MOV, resistance, move/AI types and PROWESS. HP/MP, ATT/DEF/AGI and
    // the spell slots carry over. The caller re-derives the stats once more
    // after levelling.
    private static void Promote(BattleState state, BattleSessionData data, Combatant ally, int classIndex)
    {
        ally.Class = classIndex;
        ally.Level = 1;
        ally.Exp = 0;
        SetClassFields(ally, data.Battle.Classes.Definitions[classIndex]);
        DerivedStats.UpdateCombatantStats(state, ally.Index, data.Battle.Items);
    }

    private static void SetClassFields(Combatant ally, ClassDefinition definition)
    {
        ally.Move = new Stat(definition.Mov, definition.Mov);
        ally.Resistance = new Stat(definition.Resistance.Raw, definition.Resistance.Raw);
        ally.MoveType = (byte)definition.MoveType;
        ally.AiCommandSet = definition.AiCommandSet;
        ally.Prowess = new Stat(definition.Prowess.Raw, definition.Prowess.Raw);
    }

    private static void LevelTo(BattleState state, BattleSessionData data, Combatant ally, int level)
    {
        while (ally.Level < level)
        {
            int before = ally.Level;
            LevelUp.Apply(state, ally.Index, data.Battle);
            // A level-up that does not raise the level would loop forever, so it throws instead.
            if (ally.Level == before)
                throw new NotSupportedException(
                    $"PartyPreset: LevelUp left ally {ally.Index} at level {ally.Level} "
                    + $"(class {ally.Class}); it has no growth block for that class");
        }
    }

    // The promoted class for a base class from the regular promotion
    // table, or -1 when it has none.
    private static int PromotedClass(ClassData classes, int baseClass)
    {
        PromotionData promotions = classes.Promotions;
        int index = promotions.RegularBaseClasses.IndexOf((byte)baseClass);
        // A base class whose position has no matching promoted entry counts as having no
        // promotion.
        if (index < 0 || index >= promotions.RegularPromotedClasses.Length)
            return -1;
        return promotions.RegularPromotedClasses[index];
    }

    // Every non-cursed weapon equippable by the ally's class, at most
    // level x level x 10 gold; strongest attack wins, ties go to the
    // lowest item index.
    private static void GiveWeapon(BattleState state, BattleSessionData data, Combatant ally, int battleLevel)
    {
        // An ally with no class gets no weapon.
        if (ally.Class is not { } allyClass)
            return;
        // long keeps the product from overflowing; level 20 allows 4000 gold, level 60 allows
        // 36000.
        long spendable = (long)battleLevel * battleLevel * WeaponPricePerLevelSquared;
        ItemDefinition? best = null;
        // Starting below 0 lets a weapon with no attack bonus still be chosen.
        int bestAttack = -1;
        foreach (ItemDefinition item in data.Battle.Items)
        {
            if (!item.IsWeapon || item.IsCursed)
                continue;
            if (!item.IsEquippableBy(allyClass))
                continue;
            if (item.Price > spendable)
                continue;
            int attack = WeaponAttack(item);
            if (attack > bestAttack || (attack == bestAttack && best is not null && item.Index < best.Index))
            {
                best = item;
                bestAttack = attack;
            }
        }
        if (best is null)
            return;
        // Displace a weapon (equipped one first), else take an empty slot.
        int hand = Array.FindIndex(
            ally.Items, i => i.Equipped && IsWeapon(data, i.Item));
        if (hand < 0)
            hand = Array.FindIndex(ally.Items, i => IsWeapon(data, i.Item));
        if (hand < 0)
            hand = Array.FindIndex(ally.Items, i => i.Item == ItemNothing);
        if (hand < 0)
            hand = ItemSlots - 1;  // all slots full: the last one
        // The slot's other fields are kept; only item, equipped and broken change.
        ally.Items[hand] = ally.Items[hand] with { Item = best.Index, Equipped = true, Broken = false };
        // Only the new weapon stays equipped; any other equipped item, weapon or not, is
        // unequipped.
        for (int slot = 0; slot < ally.Items.Length; slot++)
            if (slot != hand && ally.Items[slot].Equipped)
                ally.Items[slot] = ally.Items[slot] with { Equipped = false };
    }

    private static bool IsWeapon(BattleSessionData data, int item)
        => item >= 0 && item < data.Battle.Items.Length && data.Battle.Items[item].IsWeapon;

    // A weapon's attack: its largest attack-increase equip effect.
    private static int WeaponAttack(ItemDefinition item)
    {
        int attack = 0;
        foreach (EquipEffect effect in item.AppliedEquipEffects)
            if (effect.Code == EquipEffectCode.IncreaseAtt)
                attack = Math.Max(attack, effect.Parameter);
        return attack;
    }
}
