/*
 * Resolves one physical attack inside a battlescene. Attack runs dodge, base damage, critical hit,
 * damage application, ailment and curse recoil in that order. The steps signal each other through
 * flags on the shared BattlesceneFrame (Dodge, TargetDies, InflictAilment, Cutoff), not only
 * through return values. Every roll goes through RandomOrDebug, so the order of calls decides
 * which draw each step consumes. Experience and gold build up in the state's scratch area, and
 * optional ScriptReaction records report HP and status changes to the scene.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Random;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Tables indexed by item number, critical setting, movetype and terrain, spell number and enemy
/// type; only the enemy gold lookup is range-checked before indexing.
/// </summary>
public sealed record PhysicalAttackTables(ImmutableArray<ItemDefinition> Items, ImmutableArray<CriticalHitDefinition> CriticalHits, LandEffectTable LandEffects, ImmutableArray<SpellElement> SpellElements, ImmutableArray<ushort> EnemyGold);

public static class PhysicalAttack
{
    private const int AllyLastIndex = 1;

    private const int EnemyLastIndex = 3;

    private const byte NoLastCombatant = 255;

    internal const int EnemyBurstRock = 32;

    internal const int EnemyKrakenArm = 59;

    internal const int EnemyZeonGuard = 38;

    internal const int EnemyKrakenHead = 87;

    internal const int EnemyTaros = 88;

    internal const int EnemyPrismFlower = 93;

    internal const int ClassBrassGunner = 22;

    internal const int ItemGisarme = 109;

    internal const int ItemNothing = 127;

    internal const int SpellDesoul = 8;

    internal const int SpellNothing = 63;

    internal const int SpellEntryMaskIndex = 63;

    internal const int MapTileWidth = 48;

    internal const int ResistanceEntryMaskAll = 0xC0FF;

    private const int ActionBurstRock = 4;

    private const int ActionPrismLaser = 6;

    private const int ChanceToDodgeForMuddledAttacker = 2;

    private const int ChanceToDodgeForAirborneTarget = 8;

    private const int ChanceToDodgeDefault = 32;

    private const int MovetypeFlying = 5;

    private const int MovetypeHovering = 6;

    private const int MovetypeBrassGunner = 4;

    private const int MovetypeArcher = 8;

    private const int MovetypeCentaurArcher = 9;

    private const int MovetypeStealthArcher = 10;

    /* Critical: one-in-N chance from the actor's prowess-selected critical row. */
    private const int ProwessMaskCritical = 0x0F;

    private const int CurseChance = 2;

    private const int StatusCurseBit = 0x04;

    private const int ProwessInflictAilmentsStart = 9;

    private const int StatusPoison = 2;

    private const int StatusStun = 1;

    private const int StatusMuddle2 = 8;

    private const int StatusMuddle = 48;

    private const int StatusSleep = 192;

    private const int StatusSilence = 768;

    private const int StatusSlow = 3072;

    private const int ResistanceImmunity = 3;

    private const int AttackTypeCounter = 2;

    private const int PerActionExpCap = 0x31;

    private const ushort StatusEffectSpellExp = 5;

    private const int CharClassFirstPromoted = 0x0C;

    private const int CharClassExtraLevel = 20;

    /// <summary>
    /// A dodge skips all damage but still rolls double and counter. A kill stops before the ailment
    /// and curse steps. A curse recoil that drops the attacker to 0 HP also sets TargetDies, which
    /// skips the final roll. The damage returned by InflictDamage, after variance, is what the
    /// curse recoil is based on.
    /// </summary>
    public static void Attack(BattleState state, PhysicalAttackTables tables, int actor, int target, int targetCounter, ICollection<ScriptReaction>? reactions = null)
    {
        DetermineDodge(state, actor, target);
        if (Frame(state).Dodge != 0)
        {
            DetermineDoubleAndCounter(state, actor, target);
            return;
        }
        int damage = CalculateDamage(state, tables, actor, target);
        damage = DetermineCriticalHit(state, tables, actor, target, damage);
        damage = InflictDamage(state, tables, actor, target, damage, targetCounter, reactions);
        if (Frame(state).TargetDies != 0)
            return;
        InflictAilment(state, tables, actor, target, reactions);
        InflictCurseDamage(state, actor, damage, reactions);
        if (Frame(state).TargetDies != 0)
            return;
        DetermineDoubleAndCounter(state, actor, target);
    }

    /// <summary>
    /// Draws the double chance from the actor's prowess and then the counter chance from the
    /// target's, in that order; a draw of 0 sets a flag to -1. Flags are only set here and are
    /// cleared by the Validate methods.
    /// </summary>
    public static void DetermineDoubleAndCounter(BattleState state, int actor, int target)
    {
        BattlesceneFrame frame = Frame(state);
        Combatant actorC = Find(state, actor);
        int doubleRange = AttackChanceRange(new Prowess((byte)(uint)actorC.Prowess.Current).DoubleSetting);
        if (RandomOrDebug(state, doubleRange) == 0)
            frame.DoubleAttack = -1;
        Combatant targetC = Find(state, target);
        int counterRange = AttackChanceRange(new Prowess((byte)(uint)targetC.Prowess.Current).CounterSetting);
        if (RandomOrDebug(state, counterRange) == 0)
            frame.CounterAttack = -1;
    }

    /// <summary>
    /// Maps a prowess setting to one-in-N: 0 gives 1 in 32, 1 gives 16, 2 gives 8, and 3 or any
    /// higher value gives 4.
    /// </summary>
    private static int AttackChanceRange(int setting)
    {
        switch (setting)
        {
            case 0:
                return 32;
            case 1:
                return 16;
            case 2:
                return 8;
            default:
                return 4;
        }
    }

    /// <summary>
    /// A double is dropped when the target died, the actor is muddled or both are on the same side;
    /// DebugDouble then forces it back on regardless.
    /// </summary>
    public static void ValidateDoubleAttack(BattleState state)
    {
        BattlesceneFrame frame = Frame(state);
        bool valid = frame.DoubleAttack != 0 && frame.TargetDies == 0 && frame.MuddledActor == 0 && frame.TargetIsOnSameSide == 0;
        if (!valid)
            frame.DoubleAttack = 0;
        if (frame.DebugDouble != 0)
            frame.DoubleAttack = -1;
    }

    /// <summary>
    /// Same filters as the double, plus CanCounterAttack, which is evaluated only when the earlier
    /// tests pass and draws no random numbers.
    /// </summary>
    public static void ValidateCounterAttack(BattleState state, PhysicalAttackTables tables, int counterAttacker, int attacker)
    {
        BattlesceneFrame frame = Frame(state);
        bool valid = frame.CounterAttack != 0 && frame.TargetDies == 0 && frame.MuddledActor == 0 && frame.TargetIsOnSameSide == 0 && CanCounterAttack(state, tables, counterAttacker, attacker);
        if (!valid)
            frame.CounterAttack = 0;
        if (frame.DebugCounter != 0)
            frame.CounterAttack = -1;
    }

    /// <summary>
    /// A sleeping or stunned combatant never counters, nor does one facing attacker type
    /// EnemyTaros, nor the four enemy types in the switch. Otherwise the distance must lie between
    /// the counterer's Min and Max range, inclusive.
    /// </summary>
    private static bool CanCounterAttack(BattleState state, PhysicalAttackTables tables, int counterAttacker, int attacker)
    {
        Combatant counter = Find(state, counterAttacker);
        if (counter.Status.Sleep != 0 || counter.Status.Stun)
            return false;
        if (EnemyTypeOf(Find(state, attacker)) == 88)
            return false;
        switch (EnemyTypeOf(counter))
        {
            case 32:
            case 38:
            case 87:
            case 93:
                return false;
        }
        int distance = Distance(state, counterAttacker, attacker);
        (int Max, int Min) = AttackRange(tables, counter);
        // The byte casts turn an off-map distance of -1 into 255, which fails the Max test for any
        // range below 255.
        if ((byte)distance > (byte)Max)
            return false;
        if ((byte)distance < (byte)Min)
            return false;
        return true;
    }

    /// <summary>
    /// Only a cursed ally takes recoil, and only when the two-way draw is nonzero. The recoil is
    /// damage/8 + 1, so a 20-point hit costs the attacker 20&gt;&gt;3 = 2, plus 1, which is 3 HP.
    /// </summary>
    private static void InflictCurseDamage(BattleState state, int actor, int damage, ICollection<ScriptReaction>? reactions)
    {
        Combatant attacker = Find(state, actor);
        if (attacker.Side == Side.Enemy)
            return;
        if ((EncodeStatus(attacker.Status) & 0x04) == 0)
            return;
        if (RandomOrDebug(state, 2) == 0)
            return;
        // Moves the attacker into the ally actor slot before its HP drops, so the reaction added
        // below refers to a combatant the scene is showing.
        SwitchTargetsToAlly(state, actor);
        int damageAttacker = (int)(((ushort)damage >> 3) + 1);
        DecreaseCurrentHp(attacker, (ushort)damageAttacker);
        if (attacker.Hp == 0)
            Frame(state).TargetDies = -1;
        reactions?.Add(new ScriptReaction(actor, (short)-damageAttacker, 0, EncodeStatus(attacker.Status), 1));
    }

    /// <summary>
    /// Writes the ally into BattlesceneActors[AllyLastIndex] unless it is already there or has 0
    /// HP. When the slot changes, the enemy slot at EnemyLastIndex is reset to NoLastCombatant for
    /// a ranged attack, or when that slot is occupied and the action is type 4 or 6.
    /// </summary>
    private static void SwitchTargetsToAlly(BattleState state, int ally)
    {
        BattlesceneFrame frame = Frame(state);
        Combatant allyC = Find(state, ally);
        if (allyC.Side != Side.Ally)
            throw new NotSupportedException("battlesceneScript_SwitchTargets for an enemy is not implemented (only the curse path reaches it, with an ally)");
        if (allyC.Hp == 0)
            return;
        byte[] actors = state.Scratch.BattlesceneActors;
        if (actors[1] == (byte)ally)
            return;
        actors[1] = (byte)ally;
        bool resetEnemy = frame.RangedAttack != 0 || (actors[3] != 255 && IsBurstRockOrPrismLaser(state));
        if (resetEnemy)
            actors[3] = 255;
    }

    private static bool IsBurstRockOrPrismLaser(BattleState state)
    {
        int type = state.Scratch.Action.Type;
        return type == 4 || type == 6;
    }

    /// <summary>
    /// Every rule here reads or writes flags on this frame, so a state without a battlescene frame
    /// throws at the first step.
    /// </summary>
    internal static BattlesceneFrame Frame(BattleState state)
        => state.Battlescene ?? throw new InvalidOperationException("the battlescene frame (a2) is not in the state; the adapter must declare ProjectionScope.BattlesceneFrame");

    /// <summary>
    /// Indices 0..31 map to slots 0..31, and 128..159 map to slots 32..63; for example, index 130
    /// goes to slot 34. The unsigned casts send negative indices to the throw, and the Index check
    /// requires each combatant to sit in its own slot.
    /// </summary>
    internal static Combatant Find(BattleState state, int index)
    {
        int slot = (uint)index <= 31 ? index : (uint)(index - 128) <= 31 ? 32 + (index - 128) : throw new NotSupportedException($"combatant index {index} is not a combatant slot");
        Combatant combatant = state.Combatants[slot];
        if (combatant.Index != index)
            throw new InvalidOperationException($"combatant slot {slot} holds index {combatant.Index}, not {index}");
        return combatant;
    }

    /// <summary>
    /// Callers treat a result of 0 as success, and pass a range of 0 when a debug flag should force
    /// the outcome.
    /// </summary>
    internal static int RandomOrDebug(BattleState state, int range) => Sf2Random.Draw(state, range);

    /// <summary>
    /// Manhattan distance on 16-bit coordinates, or -1 when any coordinate is -1; for example,
    /// (3,5) to (1,6) gives 2 + 1 = 3.
    /// </summary>
    internal static int Distance(BattleState state, int actor, int target)
    {
        Combatant a = Find(state, actor);
        Combatant t = Find(state, target);
        if (!(a.X != -1 && a.Y != -1 && t.X != -1) || t.Y == -1)
            return -1;
        int distX = AbsoluteWordDifference(a.X, t.X);
        int distY = AbsoluteWordDifference(a.Y, t.Y);
        return (ushort)(distX + distY);
    }

    /// <summary>
    /// Gives |from - to| on 16-bit values: for 3 and 7, the wrapped difference 0xFFFC is negated,
    /// giving 4.
    /// </summary>
    private static int AbsoluteWordDifference(int from, int to)
    {
        ushort f = (ushort)from;
        ushort t = (ushort)to;
        ushort forward = (ushort)(f - t);
        return f < t ? (ushort)(-forward) : forward;
    }

    /// <summary>
    /// An equipped weapon's range wins. Without one, ClassBrassGunner allies and EnemyKrakenArm
    /// reach 1..2, EnemyKrakenHead reaches 1..3, and everyone else only 1. Results are returned as
    /// (Max, Min).
    /// </summary>
    internal static (int Max, int Min) AttackRange(PhysicalAttackTables tables, Combatant c)
    {
        int weapon = EquippedWeapon(tables, c);
        if (weapon >= 0)
        {
            var item = tables.Items[weapon];
            return (item.MaxRange, item.MinRange);
        }
        if (c.Side == Side.Ally)
        {
            if ((int?)c.Class == 22)
                return (2, 1);
        }
        else
        {
            int type = EnemyTypeOf(c);
            if (type == 59)
                return (2, 1);
            if (type == 87)
                return (3, 1);
        }
        return (1, 1);
    }

    /// <summary>
    /// Returns the first equipped slot whose item is a weapon, skipping ItemNothing before the
    /// table lookup; -1 means unarmed.
    /// </summary>
    internal static int EquippedWeapon(PhysicalAttackTables tables, Combatant c)
    {
        foreach (ItemSlot slot in c.Items)
        {
            if (!slot.Equipped || slot.Item == 127)
                continue;
            if (tables.Items[slot.Item].IsWeapon)
                return slot.Item;
        }
        return -1;
    }

    /// <summary>
    /// Allies yield -1, which matches none of the enemy type constants, so checks on enemy types
    /// simply fall through for them.
    /// </summary>
    internal static int EnemyTypeOf(Combatant c) => c.Side == Side.Ally ? -1 : c.EnemyType ?? throw new NotSupportedException($"enemy {c.Index} has no enemy type");

    /// <summary>
    /// Masks the resistance word with 0xC0FF, shifts it by the spell's element byte and keeps two
    /// bits; a value of 3 counts as immunity in DetermineCriticalHit. For example, a shift of 2 on
    /// a resistance of 0x000C gives 3.
    /// </summary>
    internal static int ResistanceToSpell(PhysicalAttackTables tables, Combatant c, int spell)
    {
        SpellElement entry = tables.SpellElements[spell & 0x3F];
        int value = (ushort)c.Resistance.Current & 0xC0FF;
        int shift = (byte)entry;
        return (value >> shift) & 3;
    }

    /// <summary>
    /// Only movetypes 0..12 have a row. The terrain's low nibble selects the column, and the
    /// resulting setting scales damage in CalculateDamage.
    /// </summary>
    internal static int LandEffectSetting(BattleState state, PhysicalAttackTables tables, Combatant c)
    {
        if (c.MoveType >= 13)
            throw new NotSupportedException($"movetype {c.MoveType} has no land effect row");
        int terrain = TerrainAt(state, c) & 0x0F;
        return tables.LandEffects[c.MoveType, terrain].LandEffectSetting;
    }

    /// <summary>
    /// The terrain is a row-major array MapTileWidth tiles wide, so (x 5, y 2) reads index 2*48 + 5
    /// = 101. Off-map combatants throw.
    /// </summary>
    private static int TerrainAt(BattleState state, Combatant c)
    {
        if (c.X < 0 || c.Y < 0)
            throw new NotSupportedException($"terrain lookup for combatant {c.Index} at ({c.X}, {c.Y}), which is off the battlefield");
        int index = c.Y * 48 + c.X;
        if (index >= state.Scratch.Terrain.Length)
            throw new NotSupportedException($"terrain index {index} is outside the battlefield terrain array");
        return state.Scratch.Terrain[index];
    }

    /// <summary>
    /// Any result with bit 15 set, whether negative or wrapped, or exactly 0 becomes 0; other
    /// results are capped at HpMax. For example, 30 HP minus 12 gives 18, and 100 HP minus 32768
    /// gives 0x8064, which becomes 0.
    /// </summary>
    internal static int DecreaseCurrentHp(Combatant c, ushort amount)
    {
        ushort max = (ushort)c.HpMax;
        int value = c.Hp - amount;
        ushort decreased;
        if (((ushort)value & 0x8000) != 0 || value == 0)
        {
            decreased = 0;
        }
        else
        {
            decreased = (ushort)value;
            if (decreased > max)
                decreased = max;
        }
        c.Hp = decreased;
        return decreased;
    }

    /// <summary>
    /// Packs single-bit flags into bits 0-3, then two-bit fields for muddle (4-5), sleep (6-7),
    /// silence (8-9), slow (10-11), boost (12-13) and attack up (14-15). The Status constants used
    /// by InflictAilment follow this layout.
    /// </summary>
    internal static int EncodeStatus(StatusEffects st)
        => (st.Stun ? 1 : 0) | (st.Poison ? 2 : 0) | (st.Curse ? 4 : 0) | (st.Muddle2 ? 8 : 0) | ((st.Muddle & 3) << 4) | ((st.Sleep & 3) << 6) | ((st.Silence & 3) << 8) | ((st.Slow & 3) << 10) | ((st.Boost & 3) << 12) | ((st.AttackUp & 3) << 14);

    /// <summary>
    /// Signed 16-bit greater-than test: true only for a nonzero result whose sign bit matches the
    /// overflow. 10 - 3 gives 7 and returns true; 3 - 10 returns false; 0x7FFF - 0xFFFF overflows
    /// to 0x8000 and returns true.
    /// </summary>
    internal static bool SubtractionIsPositive(ushort minuend, ushort subtrahend, out ushort result)
    {
        int value = (short)minuend - (short)subtrahend;
        result = (ushort)value;
        bool negative = (result & 0x8000) != 0;
        bool overflowed = value < short.MinValue || value > short.MaxValue;
        return result != 0 && negative == overflowed;
    }

    /// <summary>
    /// A sleeping or stunned target never dodges and consumes no draw. A muddled attacker is dodged
    /// 1 in 2. Otherwise the chance is 1 in 32, or 1 in 8 against a flying or hovering target when
    /// the attacker is not an archer movetype.
    /// </summary>
    public static void DetermineDodge(BattleState state, int actor, int target)
    {
        BattlesceneFrame frame = Frame(state);
        Combatant actorC = Find(state, actor);
        Combatant targetC = Find(state, target);
        if (targetC.Status.Sleep != 0 || targetC.Status.Stun)
            return;
        int chance = 2;
        if (actorC.Status.Muddle == 0)
        {
            chance = 32;
            int movetype = targetC.MoveType;
            // The unsigned subtraction matches movetypes 5 and 6 only, because smaller values wrap
            // to large numbers.
            if ((uint)(movetype - 5) <= 1)
            {
                if (!IsArcherMovetype(actorC.MoveType))
                    chance = 8;
            }
        }
        if (frame.DebugDodge != 0)
            chance = 0;
        if (RandomOrDebug(state, chance) != 0)
            return;
        frame.Dodge = -1;
    }

    private static bool IsArcherMovetype(int movetype) => movetype == 4 || (uint)(movetype - 8) <= 2;

    /// <summary>
    /// Attack minus defense, with a floor of 1 when attack does not exceed defense, is scaled by
    /// 256, 230 or 205 over 256 for the land effect setting. An archer hitting a flyer or hoverer
    /// then adds a quarter. For example, 30 against 10 on setting 1 gives 20*230&gt;&gt;8 = 17, and
    /// an archer adds 17&gt;&gt;2 = 4, for 21.
    /// </summary>
    public static int CalculateDamage(BattleState state, PhysicalAttackTables tables, int actor, int target)
    {
        Combatant actorC = Find(state, actor);
        Combatant targetC = Find(state, target);
        int attack = actorC.Attack.Current;
        int defense = targetC.Defense.Current;
        int damage = attack > defense ? attack - defense : 1;
        int terrain = LandEffectSetting(state, tables, targetC);
        int factor = terrain switch { 0 => 256, 1 => 230, _ => 205 };
        ushort reduced = (ushort)((damage * factor & 0xFFFF) >> 8);
        int targetType = targetC.MoveType;
        if ((uint)(targetType - 5) <= 1 && IsArcherMovetype(actorC.MoveType))
            reduced = (ushort)(reduced + (reduced >> 2));
        return reduced;
    }

    /// <summary>
    /// The prowess row gives the odds; OneInChance 0 means no critical and no draw. SpecialCritical
    /// forces odds of 1, and DebugCritical forces 0. On success, damage gains damage&gt;&gt;shift,
    /// so 20 with shift 1 becomes 30; shift 0 or above 15 adds nothing.
    /// </summary>
    public static int DetermineCriticalHit(BattleState state, PhysicalAttackTables tables, int actor, int target, int damage)
    {
        BattlesceneFrame frame = Frame(state);
        Combatant actorC = Find(state, actor);
        int criticalSetting = new Prowess((byte)(uint)actorC.Prowess.Current).CriticalSetting;
        CriticalHitDefinition entry = tables.CriticalHits[criticalSetting];
        ushort result = (ushort)damage;
        if (entry.OneInChance == 0)
            return result;
        int chance = entry.OneInChance;
        if (frame.SpecialCritical != 0)
            chance = 1;
        if (frame.DebugCritical != 0)
            chance = 0;
        if (RandomOrDebug(state, chance) != 0)
            return result;
        int shift = entry.DamageShift & 0x3F;
        if (shift != 0)
            result = (ushort)(result + (shift > 0x0F ? 0 : result >> shift));
        // Settings 9 and up turn the critical into an ailment for InflictAilment instead of a
        // critical hit.
        if (criticalSetting >= 9)
        {
            frame.InflictAilment = -1;
            return result;
        }
        frame.CriticalHit = -1;
        // With ItemGisarme equipped, a target not immune to SpellDesoul takes a cutoff instead of
        // a critical.
        if (EquippedWeapon(tables, actorC) == 109)
        {
            Combatant targetC = Find(state, target);
            if (ResistanceToSpell(tables, targetC, 8) != 3)
            {
                frame.Cutoff = -1;
                frame.CriticalHit = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// Against EnemyTaros with IneffectiveAttackToggle set, the damage is returned untouched, with
    /// no HP change, experience or reaction. Experience is computed from the varied damage before a
    /// cutoff replaces it.
    /// </summary>
    public static int InflictDamage(BattleState state, PhysicalAttackTables tables, int actor, int target, int damage, int targetCounter, ICollection<ScriptReaction>? reactions = null)
    {
        BattlesceneFrame frame = Frame(state);
        Combatant targetC = Find(state, target);
        int enemyType = EnemyTypeOf(targetC);
        if (enemyType == 88 && frame.IneffectiveAttackToggle != 0)
            return (ushort)damage;
        ushort final = (ushort)damage;
        // A counterattack (AttackTypeCounter) halves the damage, so 15 becomes 7.
        if (state.Scratch.BattlesceneAttackType == 2)
            final >>= 1;
        // EnemyBurstRock skips variance and always takes at least 1.
        if (enemyType == 32)
        {
            if (final == 0)
                final = 1;
        }
        else
        {
            final = DamageVariance(state, final);
        }
        CalculateDamageExp(state, actor, target, final);
        // 32768 drives any HP below 32768 to 0 through DecreaseCurrentHp's sign test.
        if (frame.Cutoff != 0)
            final = 32768;
        int targetHp = DecreaseCurrentHp(targetC, final);
        if (targetHp == 0)
        {
            frame.TargetDies = -1;
            AddExpAndGoldForKill(state, tables, actor, target);
        }
        int targetHpRound = (short)-final;
        // A dying EnemyBurstRock explodes only outside a counterattack, and its reaction then
        // reports 0 instead of the damage.
        if (frame.TargetDies != 0 && enemyType == 32 && targetCounter == 0)
        {
            frame.Explode = -1;
            frame.ExplodingActor = (sbyte)(byte)target;
            targetHpRound = 0;
        }
        reactions?.Add(new ScriptReaction(target, (short)targetHpRound, 0, EncodeStatus(targetC.Status), 1));
        return (int)final;
    }

    /// <summary>
    /// Subtracts two draws taken over damage/8 + 1; the second subtraction falls back to 1 if it is
    /// not positive. For example, 20 gives a range of 3, and draws of 2 and 1 give 18 and then 17.
    /// </summary>
    private static ushort DamageVariance(BattleState state, ushort d6)
    {
        ushort range = (ushort)((d6 >> 3) + 1);
        int downward = RandomOrDebug(state, range);
        ushort subtracted = (ushort)(d6 - downward);
        int upward = RandomOrDebug(state, range);
        return SubtractionIsPositive(subtracted, (ushort)upward, out ushort final) ? final : (ushort)1;
    }

    /// <summary>
    /// Runs only when the critical step set InflictAilment. The ailment's bits are ORed into a copy
    /// of the target's encoded status, which goes out through the reaction and the return value.
    /// Silence applies only when the target knows a spell, and absorbing MP only when the target
    /// has MP.
    /// </summary>
    public static int? InflictAilment(BattleState state, PhysicalAttackTables tables, int actor, int target, ICollection<ScriptReaction>? reactions = null)
    {
        BattlesceneFrame frame = Frame(state);
        if (frame.InflictAilment == 0)
            return null;
        Combatant actorC = Find(state, actor);
        Combatant targetC = Find(state, target);
        CriticalAilment ailment = InflictedAilment(actorC) ?? throw new NotSupportedException($"inflict ailment set with critical setting {actorC.Prowess.Current & 0x0F}, which names no ailment");
        int status = EncodeStatus(targetC.Status);
        switch (ailment)
        {
            case CriticalAilment.Poison:
                status |= 2;
                break;
            case CriticalAilment.Sleep:
                status |= 192;
                break;
            case CriticalAilment.Stun:
                status |= 1;
                break;
            case CriticalAilment.Muddle:
                status |= 8;
                status |= 48;
                break;
            case CriticalAilment.Slow:
                status |= 3072;
                break;
            case CriticalAilment.AbsorbMp:
                if (targetC.Mp != 0)
                    Spells.AbsorbMp(state, actor, target, reactions);
                break;
            case CriticalAilment.Silence:
                if (SpellCount(targetC) > 0)
                    status |= 768;
                break;
        }
        reactions?.Add(new ScriptReaction(target, 0, 0, status, 0));
        return status;
    }

    /// <summary>
    /// Setting 9 gives the enum value 0, 10 gives 1, and so on; settings below 9 give null.
    /// </summary>
    public static CriticalAilment? InflictedAilment(Combatant attacker)
    {
        int criticalSetting = new Prowess((byte)(uint)attacker.Prowess.Current).CriticalSetting;
        return criticalSetting >= 9 ? (CriticalAilment)(criticalSetting - 9) : (CriticalAilment?)null;
    }

    /// <summary>
    /// Counts spell entries other than SpellNothing.
    /// </summary>
    internal static int SpellCount(Combatant g) => g.Spells.Count(s => s.Spell != 63);

    /// <summary>
    /// Only allies earn, and a 0 max HP target is skipped before the division. Experience is
    /// killExp * damage / maxHp, so 50 * 12 / 40 = 15. A quotient above 0xFFFF falls back to the
    /// truncated product.
    /// </summary>
    private static void CalculateDamageExp(BattleState state, int actor, int target, ushort damage)
    {
        Combatant actorC = Find(state, actor);
        Combatant targetC = Find(state, target);
        if (actorC.Side == Side.Enemy)
            return;
        int maxHp = targetC.HpMax;
        if (maxHp == 0)
            return;
        int killExp = KillExp(actorC, targetC);
        uint product = (uint)(killExp * damage);
        uint ratio = product / (uint)maxHp;
        ushort amount = (ratio > 0xFFFFu) ? (ushort)product : (ushort)ratio;
        AddExpPerAction(state, amount);
    }

    /// <summary>
    /// Ally actors get the full kill experience. Gold comes only from enemy targets, is indexed by
    /// enemy type and is added with 16-bit wraparound.
    /// </summary>
    internal static void AddExpAndGoldForKill(BattleState state, PhysicalAttackTables tables, int actor, int target)
    {
        Combatant actorC = Find(state, actor);
        Combatant targetC = Find(state, target);
        if (actorC.Side == Side.Enemy)
            return;
        AddExpPerAction(state, (ushort)KillExp(actorC, targetC));
        if (targetC.Side == Side.Ally)
            return;
        int enemyType = EnemyTypeOf(targetC);
        if (enemyType >= tables.EnemyGold.Length)
            throw new NotSupportedException($"enemy type {enemyType} has no gold entry");
        state.Scratch.BattlesceneGold = (ushort)(state.Scratch.BattlesceneGold + tables.EnemyGold[enemyType]);
    }

    /// <summary>
    /// Caps the running total at PerActionExpCap (49), so 40 + 15 gives 49. The cap compares as a
    /// signed short, so a total of 0x8000 or more is left as it is.
    /// </summary>
    internal static void AddExpPerAction(BattleState state, ushort amount)
    {
        ushort total = (ushort)(state.Scratch.BattlesceneExp + amount);
        if ((short)total > 0x31)
            total = 0x31;
        state.Scratch.BattlesceneExp = total;
    }

    /// <summary>
    /// Promoted classes (12 and up) count 20 extra levels. The byte offset, effective level minus
    /// target level, yields 50 when it is under 3, including when the target is higher and the
    /// offset wraps. Offsets 3 to 6 give 40, 30, 20 and 10, and larger ones give 0. For example,
    /// promoted level 5 (25) against level 20 gives an offset of 5 and 20 experience.
    /// </summary>
    private static int KillExp(Combatant actor, Combatant target)
    {
        int level = actor.Level;
        int charClass = actor.Class ?? throw new NotSupportedException($"ally {actor.Index} has no class");
        if (charClass >= 12)
            level += 20;
        byte offset = (byte)(level - target.Level);
        if (((byte)(offset - 3) & 0x80) != 0)
            return 50;
        return offset switch { 3 => 40, 4 => 30, 5 => 20, 6 => 10, _ => 0 };
    }
}
