/*
 * Resolves the effect of a spell or item that one combatant casts on one target during battle.
 * UseItem turns the queued item into that item's spell entry and passes it to CastSpell. CastSpell
 * looks up the spell's effect family and the target's resistance, then calls one handler for that
 * family. The handlers share the battle scratch state and the attack frame through PhysicalAttack:
 * the spell index, the level, the queued action and the experience gathered. They roll for success
 * with DetermineSpellEffectiveness and record their outcome as ScriptReaction entries when a
 * collection is given. Some handlers write the target's status, stats or items directly and then
 * refresh derived stats, while others only record a reaction.
 */
using System.Collections.Generic;
using SF2.Core.Data;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Read-side inputs for a spell cast (rjt_GetSpellEntry, spells.asm:71-78) and for the
/// resistance lookup inside it (rjt_SpellResistances, spellresistances.asm:3-25).
/// </summary>
public sealed record SpellTables(PhysicalAttackTables Physical, BattleData Data);

/// <summary>
/// Battle magic: the spell/item target effects of RjtBattleScriptCommandCastSpell
/// (castspell.asm:9-91), the item use path (spells.asm:194-203), and the resistance lookup
/// (spellresistances.asm:3-25).
/// </summary>
public static class Spells
{
    /// <summary>
    /// Spell indices whose damage AdjustSpellPower splits evenly across all current targets.
    /// </summary>
    private const int SpellDao = 29, SpellApollo = 30, SpellNeptun = 31, SpellAtlas = 32;

    /// <summary>
    /// Action type of a direct cast. Only this type earns the promoted-class power bonus in
    /// AdjustSpellPower.
    /// </summary>
    private const int ActionCastSpell = 1;
    /// <summary>
    /// Class numbers from this value upward count as promoted.
    /// </summary>
    private const int CharClassFirstPromoted = 12;
    /// <summary>
    /// Resistance codes: minor removes a quarter of the damage, major halves it and weakness adds a
    /// quarter. A code of 0 leaves damage unchanged.
    /// </summary>
    private const int ResistanceMinor = 1, ResistanceMajor = 2, ResistanceWeakness = 3;

    /// <summary>bits 0-5 spell index; bits 6-7 level (spells.inc:15-20)</summary>
    private const int SpellEntryLevelShift = 6;
    /// <summary>
    /// Two-bit mask applied after shifting right by SpellEntryLevelShift, so levels run from 0 to
    /// 3.
    /// </summary>
    private const int SpellEntryLevelMask = 3;
    /// <summary>rjt_UseItemAction masks the queued action to ItemEntryMask
    /// (spells.asm:205-208)</summary>
    private const int ItemEntryMaskIndex = 127;

    /// <summary>rjt_StatusEffectMask_*: the bits of the combatant's status word
    /// (spells.inc:9-13)</summary>
    private const int StatusStun = 1 << 0, StatusPoison = 1 << 1, StatusCurse = 1 << 2;
    /// <summary>
    /// Last single-bit flag. The masks below each cover a two-bit counter: muddle bits 4-5, sleep
    /// 6-7, silence 8-9, slow 10-11, boost 12-13 and attack 14-15.
    /// </summary>
    private const int StatusMuddle2 = 1 << 3;
    private const int StatusMuddle = 0x30;
    private const int StatusSleep = 0xC0;
    private const int StatusSilence = 0x300;
    private const int StatusSlow = 0xC00;
    private const int StatusBoost = 0x3000;
    private const int StatusAttack = 0xC000;

    /// <summary>
    /// Added to the resistance code to form most effectiveness thresholds, so codes 0 to 3 give
    /// thresholds 5 to 8.
    /// </summary>
    private const int ChanceToInflict = 5;
    /// <summary>
    /// Serves both as the bound for effectiveness rolls and as a threshold. As a threshold it can
    /// only pass when the roll returns 8 or more.
    /// </summary>
    private const int CertainFailure = 8;

    /// <summary>rjt_SpellExpTable last entry (spells.asm:171)</summary>
    private const ushort StatusEffectSpellExp = 5;

    /// <summary>rjt_HealingSpellExpTable (spells.asm:340-342)</summary>
    private const int HealingSpellExpMin = 10, HealingSpellExpMax = 25;
    /// <summary>
    /// The experience gathered by one healing action is held at this value.
    /// </summary>
    private const int HealingActionExpCap = 25;
    /// <summary>
    /// Only allies of these three classes earn healing experience.
    /// </summary>
    private const int ClassPriest = 4, ClassVicar = 19, ClassMasterMonk = 20;

    /// <summary>
    /// A spell power of exactly this value means "restore all that is missing" rather than a fixed
    /// amount.
    /// </summary>
    private const int FullRecoveryPower = 255;
    /// <summary>
    /// Caps passed to the DerivedStats clamp helpers. Agility uses a lower base cap together with a
    /// seven-bit clamp.
    /// </summary>
    private const int StatCapHp = 200, StatCapMp = 200, StatCapAtt = 200, StatCapDef = 200,
        StatCapMov = 200, StatCapAgiBase = 100;
    /// <summary>
    /// When the first LevelUpResult byte holds this value, BraveApple treats the level-up as having
    /// produced nothing.
    /// </summary>
    private const int NoLevelUp = 255;

    /// <summary>
    /// True only for indices mapped to Effect.Heal (0, 1 and 16). Out-of-range indices return false
    /// instead of throwing, and FairyTear indices are not counted.
    /// </summary>
    public static bool IsHealingSpell(int spellIndex) =>
        spellIndex >= 0 && spellIndex < EffectOfSpell.Length
        && EffectOfSpell[spellIndex] == Effect.Heal;

    /// <param name="threshold">rjt_spelleffectivenessthreshold: a roll below it
    /// fails (spells.asm:40)</param>
    public static bool DetermineSpellEffectiveness(BattleState state, int threshold)
    {
        var frame = PhysicalAttack.Frame(state);
        // Only the low 16 bits of the threshold are compared.
        int limit = threshold & 0xFFFF;
        // A debug dodge replaces whatever threshold was passed with the certain-failure value.
        if (frame.DebugDodge != 0)
        {
            limit = CertainFailure;
        }
        // Success needs roll >= limit. So threshold 0 passes any non-negative roll, and threshold
        // 5 passes only rolls of 5 or more.
        int roll = PhysicalAttack.RandomOrDebug(state, CertainFailure);
        if (roll >= limit)
        {
            return true;
        }
        // Marks the miss on the shared frame as -1 before reporting failure.
        frame.Dodge = -1;
        return false;
    }

    /// <param name="resistance">rjt_spellresistances: a value in 0..3
    /// (castspell.asm:80-83)</param>
    public static void CalculateSpellDamage(
        BattleState state,
        SpellTables tables,
        int actor,
        int target,
        int resistance,
        int criticalChance,
        int targetCounter,
        ICollection<ScriptReaction>? reactions = null)
    {
        var frame = PhysicalAttack.Frame(state);
        var caster = PhysicalAttack.Find(state, actor);
        // The base power comes from the queued spell entry. The promotion bonus and the target
        // split are applied to it before resistance.
        ushort power = SpellPower(state, tables);
        ushort damage = AdjustSpellPower(state, caster, power);

        // The quarter is taken once from the adjusted damage, and both resistance and a critical
        // move damage by this step. For example, 25 damage gives a quarter of 6, so minor
        // resistance leaves 19, major leaves 12 and weakness gives 31.
        ushort quarter = (ushort)(damage >> 2);
        // Only the low byte of the resistance is tested. Any value other than 1, 2 or 3 leaves the
        // damage unchanged.
        int resistance8 = resistance & 0xFF;
        if (resistance8 == ResistanceMinor)
        {
            damage -= quarter;
        }
        if (resistance8 == ResistanceMajor)
        {
            damage >>= 1;
        }
        if (resistance8 == ResistanceWeakness)
        {
            damage += quarter;
        }

        // A zero chance skips the roll entirely. CriticalChance returns 0 for spell 19, so that
        // spell never lands a critical.
        int criticalChance16 = criticalChance & 0xFFFF;
        if (criticalChance16 != 0)
        {
            // A critical happens when the roll comes up 0 for the given chance. It adds the
            // pre-resistance quarter, so 25 halved by major resistance to 12 becomes 18 on a
            // critical.
            if (PhysicalAttack.RandomOrDebug(state, criticalChance16) == 0)
            {
                damage += quarter;
                frame.CriticalHit = -1;
            }
        }

        // The final 16-bit damage goes to the shared physical damage path, which receives
        // targetCounter and the reaction collection unchanged.
        PhysicalAttack.InflictDamage(
            state, tables.Physical, actor, target, damage, targetCounter, reactions);
    }

    /// <summary>rjt_GetSpellPower (castspell.asm:93-100): the power of the queued spell
    /// entry</summary>
    private static ushort SpellPower(BattleState state, SpellTables tables)
    {
        // ItemOrSpell is cut to a byte holding the index in bits 0-5 and the level in bits 6-7.
        // The table lookup therefore finds the entry for that exact level.
        byte raw = (byte)state.Scratch.Action.ItemOrSpell;
        var entry = new SF2.Core.Data.SpellEntry(raw);
        return tables.Data.Spells.Find(entry).Power;
    }

    /// <summary>castspell.asm:101-131</summary>
    private static ushort AdjustSpellPower(
        BattleState state, Combatant caster, ushort power)
    {
        ushort damage = power;

        // Item uses keep whatever action type was queued. Only a direct cast gets the promotion
        // bonus.
        if (state.Scratch.Action.Type == ActionCastSpell)
        {
            // Reads Class, falls back to SpellPower when Class is null, and throws when both are
            // null.
            int casterClass = caster.Class ?? caster.SpellPower
                ?? throw new System.NotSupportedException(
                    $"combatant {caster.Index} has neither a class nor a spell power");
            if (casterClass >= CharClassFirstPromoted)
            {
                // Promoted casters get 5/4 of the power, truncated: 20 becomes 25 and 18 becomes
                // 22.
                damage = (ushort)((damage * 5) >> 2);
            }
        }

        // The four area spells divide damage by the number of targets, so 40 over 3 targets gives
        // 13. With zero targets the damage stays whole, which avoids a division by zero.
        int spellIndex = state.Scratch.BattlesceneSpellIndex;
        if (spellIndex is SpellDao or SpellApollo or SpellNeptun or SpellAtlas)
        {
            int targetCount = state.Scratch.Targets.Length;
            if (targetCount != 0)
            {
                damage = (ushort)(damage / targetCount);
            }
        }
        return damage;
    }

    // --- the effect families (castspell.asm:148-155) ----------------------------------

    private enum Effect
    {
        /// <summary>
        /// The effect families. Each EffectOfSpell entry assigns one of these to a spell index, and
        /// CastSpell switches on it.
        /// </summary>
        Heal, Detox, Boost, Slow, Attack, Dispel, Muddle, Desoul, Sleep, None,
        AbsorbMp, PowerWater, ProtectMilk, QuickChicken, RunningPimento, CheerfulBread,
        BrightHoney, BraveApple, FairyTear, Damage
    }

    /// <summary>rjt_BattleScriptJumpTableCastSpell (castspell.asm:165-270), one entry per
    /// rjt_SpellEffects entry (castspell.asm:176-221)</summary>
    private static readonly Effect[] EffectOfSpell =
    {
        Effect.Heal, Effect.Heal, Effect.Detox, Effect.Boost, Effect.Slow, Effect.Attack,
        Effect.Dispel, Effect.Muddle, Effect.Desoul, Effect.Sleep, Effect.None,
        Effect.Damage, Effect.Damage, Effect.Damage, Effect.Damage, Effect.AbsorbMp,
        Effect.Heal, Effect.Damage, Effect.Damage, Effect.Damage, Effect.PowerWater,
        Effect.ProtectMilk, Effect.QuickChicken, Effect.RunningPimento, Effect.CheerfulBread,
        Effect.None, Effect.None, Effect.Damage, Effect.Damage, Effect.Damage, Effect.Damage,
        Effect.Damage, Effect.Damage, Effect.Detox, Effect.FairyTear, Effect.BrightHoney,
        Effect.BraveApple, Effect.Damage, Effect.Damage, Effect.Damage, Effect.Damage,
        Effect.Damage, Effect.FairyTear, Effect.Damage
    };

    /// <summary>
    /// rjt_VBlankHandler_CastSpell (castspell.asm:480-512): the critical chance of each
    /// damaging spell. A zero means the spell can never land one.
    /// </summary>
    private static int CriticalChance(int spell) => spell switch
    {
        17 or 41 => 16,
        11 or 27 or 30 or 37 => 32,
        12 or 18 or 38 => 32,
        31 => 16,
        40 => 8,
        13 or 28 or 32 or 39 or 43 => 8,
        14 or 29 => 32,
        19 => 0,
        _ => throw new System.InvalidOperationException(
            $"spell {spell} is not a damage spell")
    };

    /// <summary>
    /// rjt_UseItemAction (spells.asm:194-203) followed by the rjt_UseItemBattleScript
    /// tail (spells.asm:223-234). State only: no menu, no dialog, no audio script step.
    /// </summary>
    public static void UseItem(
        BattleState state,
        SpellTables tables,
        int actor,
        int target,
        int targetCounter,
        ICollection<ScriptReaction>? reactions = null)
    {
        var scratch = state.Scratch;
        // The queued item value is masked to 7 bits before it indexes the item table, so any
        // higher bits are dropped.
        int item = scratch.BattlesceneItem & ItemEntryMaskIndex;
        // The item's use-spell byte packs the spell index and level the same way a spell entry
        // does.
        byte itemUse = tables.Data.Items[item].UseSpell.Raw;

        // The rewritten action is stored back so that SpellPower, called later by the handlers,
        // reads the item's spell entry instead of the item.
        var action = scratch.Action with { ItemOrSpell = itemUse };
        scratch.Action = action;
        // Splits the packed entry: a raw value of 0x4B gives index 11 and level 1.
        scratch.BattlesceneSpellIndex = itemUse & 0b111111;
        scratch.BattlesceneSpellLevel =
            (itemUse >> SpellEntryLevelShift) & SpellEntryLevelMask;

        CastSpell(state, tables, actor, target, targetCounter, reactions);
    }

    /// <param name="targetCounter">rjt_battlescenecombatanttargetcounter, by the same
    /// convention as PhysicalAttack.InflictDamage</param>
    public static void CastSpell(
        BattleState state,
        SpellTables tables,
        int actor,
        int target,
        int targetCounter,
        ICollection<ScriptReaction>? reactions = null)
    {
        // The range matches the 44 entries of EffectOfSpell, so an index outside it throws rather
        // than reading past the array.
        int spellIndex = state.Scratch.BattlesceneSpellIndex;
        if (spellIndex is < 0 or >= 44)
        {
            throw new System.NotSupportedException(
                $"CastSpell: spell index {spellIndex} is beyond rjt_SpellEffects (44 "
                + "vanilla entries); the ROM would jump through code bytes "
                + "(castspell.asm:19-20)");
        }

        // Resistance is looked up on every cast, even for families that ignore it, such as Heal
        // and the stat items.
        var defender = PhysicalAttack.Find(state, target);
        int resistance =
            PhysicalAttack.ResistanceToSpell(tables.Physical, defender, spellIndex);

        switch (EffectOfSpell[spellIndex])
        {
            // rjt_CastSpell_Heal (castspell.asm:272-292)
            case Effect.Heal:
                Heal(state, tables, actor, target, reactions);
                break;
            // rjt_CastSpell_Detox (castspell.asm:294-355)
            case Effect.Detox:
                Detox(state, tables, actor, target, reactions);
                break;
            // rjt_CastSpell_Boost (castspell.asm:357-364)
            case Effect.Boost:
                Boost(state, actor, target, reactions);
                break;
            // rjt_CastSpell_Slow (castspell.asm:366-382)
            case Effect.Slow:
                Slow(state, actor, target, resistance, reactions);
                break;
            // rjt_CastSpell_Attack (castspell.asm:384-391)
            case Effect.Attack:
                AttackUp(state, actor, target, reactions);
                break;
            // rjt_CastSpell_Dispel (castspell.asm:393-409)
            case Effect.Dispel:
                Dispel(state, actor, target, resistance, reactions);
                break;
            // rjt_CastSpell_Muddle (castspell.asm:411-433)
            case Effect.Muddle:
                Muddle(state, actor, target, resistance, reactions);
                break;
            // rjt_CastSpell_Desoul (castspell.asm:435-451)
            case Effect.Desoul:
                Desoul(state, tables, actor, target, resistance, reactions);
                break;
            // rjt_CastSpell_Sleep (castspell.asm:453-469)
            case Effect.Sleep:
                Sleep(state, actor, target, resistance, reactions);
                break;
            // rjt_CastSpell_None: returns with nothing sent (castspell.asm:471-478).
            case Effect.None:
                break;
            // rjt_CastSpell_AbsorbMp: no DetermineSpellEffectiveness and no resistance
            case Effect.AbsorbMp:
                AbsorbMp(state, actor, target, reactions);
                break;
            case Effect.PowerWater:
                PowerWater(state, tables, target, reactions);
                break;
            case Effect.ProtectMilk:
                ProtectMilk(state, tables, target, reactions);
                break;
            case Effect.QuickChicken:
                QuickChicken(state, tables, target, reactions);
                break;
            case Effect.RunningPimento:
                RunningPimento(state, tables, target, reactions);
                break;
            case Effect.CheerfulBread:
                CheerfulBread(state, target, reactions);
                break;
            case Effect.BrightHoney:
                BrightHoney(state, target, reactions);
                break;
            case Effect.BraveApple:
                BraveApple(state, tables, target, reactions);
                break;
            case Effect.FairyTear:
                FairyTear(state, tables, actor, target, reactions);
                break;
            // rjt_CastSpell_Damage (castspell.asm:509-532)
            case Effect.Damage:
                // Every index mapped to Damage has a case in CriticalChance, so its throw is not
                // reached from here.
                CalculateSpellDamage(
                    state, tables, actor, target, resistance,
                    CriticalChance(spellIndex), targetCounter, reactions);
                break;
            default:
                throw new System.InvalidOperationException(
                    $"unhandled spell effect {EffectOfSpell[spellIndex]}");
        }
    }

    // --- the healing family (castspell.asm:283-292, 584-625) ---------------------------

    private static void Heal(
        BattleState state,
        SpellTables tables,
        int actor,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        // Computed as a ushort. While Hp is at most HpMax, this is how far the target is from
        // full.
        ushort missing = (ushort)(defender.HpMax - defender.Hp);
        ushort power = SpellPower(state, tables);
        // Full-recovery power heals exactly the missing amount. Any other power gets the promotion
        // bonus from AdjustSpellPower.
        ushort amount = power == FullRecoveryPower
            ? missing
            : AdjustSpellPower(state, caster, power);
        // Capped at the missing amount: power 30 on a target that is 12 short heals 12.
        if (missing < amount)
        {
            amount = missing;
        }
        // The healed amount is recorded only in the reaction. This method does not write
        // defender.Hp.
        React(reactions, target, hp: amount, mp: 0, state, flags: 2);
        // Experience is computed from the capped amount, not from the raw power.
        CalculateHealingExp(state, caster, defender, amount);
    }

    /// <summary>the target's current status encoded into a ScriptReaction</summary>
    private static void React(
        ICollection<ScriptReaction>? reactions, int target, int hp, int mp, BattleState state,
        int flags)
    {
        // With no collection nothing is recorded, and callers get only the direct state changes.
        if (reactions is null)
        {
            return;
        }
        // The status is read at call time. Handlers that write the status first, as
        // RaiseStatusCounter does, report the new word, and those that call this before a stat
        // change report the old one.
        reactions.Add(new ScriptReaction(
            target, (short)hp, (short)mp,
            PhysicalAttack.EncodeStatus(PhysicalAttack.Find(state, target).Status), flags));
    }

    /// <summary>
    /// Restores MP the way Heal restores HP, but without AdjustSpellPower, so the power is never
    /// raised by promotion or split.
    /// </summary>
    private static void FairyTear(
        BattleState state,
        SpellTables tables,
        int actor,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        ushort missing = (ushort)(defender.MpMax - defender.Mp);
        ushort power = SpellPower(state, tables);
        if (power == FullRecoveryPower)
        {
            power = missing;
        }
        // Capped at the missing MP. A full-recovery power was already set to the missing amount,
        // so this cap leaves it unchanged.
        if (missing < power)
        {
            power = missing;
        }
        React(reactions, target, hp: 0, mp: power, state, flags: 2);
        // Experience still uses the target's HpMax as the divisor, even though MP was restored.
        CalculateHealingExp(state, caster, defender, power);
    }

    /// <summary>rjt_CalculateHealingExp (castspell.asm:584-625)</summary>
    private static void CalculateHealingExp(
        BattleState state, Combatant actor, Combatant target, ushort amount)
    {
        // Enemies earn nothing. An ally with no class throws, and allies outside the three healer
        // classes return.
        if (actor.Side == Side.Enemy)
        {
            return;
        }
        int actorClass = actor.Class
            ?? throw new System.NotSupportedException($"ally {actor.Index} has no class");
        if (actorClass != ClassPriest && actorClass != ClassVicar
            && actorClass != ClassMasterMonk)
        {
            return;
        }
        // the healed combatant's cap as it stands (castspell.asm:305-310, 603-608)
        int cap = target.HpMax;
        // A zero HpMax would divide by zero, so no experience is added in that case.
        if (cap == 0)
        {
            return;
        }
        // Scales the heal by 25 over the cap: 12 healed on a target with 40 max HP gives 300 / 40
        // = 7.
        uint healed = 25u * amount;             // asl.w #2, d1; asl.w #3, d0 (:614-615)
        uint ratio = healed / (uint)cap;
        ushort exp;
        // The quotient exceeds 16 bits only when the cap is tiny next to the amount. In that case
        // the low word of the product is used.
        if (ratio > 65535)
        {
            // rjt_HealingExpEnd discards the high word (:330-338)
            exp = (ushort)healed;
        }
        else
        {
            exp = (ushort)ratio;
        }
        // Small results are raised to the minimum, so the 7 above becomes 10.
        if (exp < HealingSpellExpMin)
        {
            exp = HealingSpellExpMin;
        }
        // Adds to the experience already gathered by this action in 16-bit arithmetic. A total
        // above 25, read as a signed value, is held at 25, so 20 + 10 becomes 25.
        ushort sum = (ushort)(state.Scratch.BattlesceneExp + exp);
        state.Scratch.BattlesceneExp = (short)sum > HealingActionExpCap
            ? (ushort)HealingActionExpCap : sum;
    }

    /// <summary>rjt_AddStatusEffectSpellExp (castspell.asm:627-643)</summary>
    private static void AddStatusEffectSpellExp(BattleState state, Combatant actor)
    {
        // Only non-enemies earn the fixed 5 points, through the shared per-action experience path.
        if (actor.Side == Side.Enemy)
        {
            return;
        }
        PhysicalAttack.AddExpPerAction(state, StatusEffectSpellExp);
    }

    // --- detox (castspell.asm:294-355) -------------------------------------------------

    /// <summary>
    /// rjt_CastSpell_Detox: every level cures poison, level 1 and up also stun, level 2
    /// and up also curse. Nothing to cure is a miss.
    /// </summary>
    private static void Detox(
        BattleState state,
        SpellTables tables,
        int actor,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        // Works on the packed status word so that each cure is a bit clear. cured records which of
        // poison (bit 0), stun (bit 1) and curse (bit 2) were removed.
        int status = PhysicalAttack.EncodeStatus(defender.Status);
        int cured = 0;

        // Level 0 skips the stun and curse checks, level 1 adds stun, and levels 2 and 3 also add
        // curse.
        int level = state.Scratch.BattlesceneSpellLevel;
        if (level != 0)
        {
            if (level != 1 && (status & StatusCurse) != 0)
            {
                status &= ~StatusCurse;
                cured |= 0b100;
            }
            if ((status & StatusStun) != 0)
            {
                status &= ~StatusStun;
                cured |= 0b010;
            }
        }

        if ((status & StatusPoison) != 0)
        {
            status &= ~StatusPoison;
            cured |= 0b001;
        }

        // When nothing was cured, a certain-failure roll marks the miss and returns before the
        // status is rewritten.
        if (cured == 0)
        {
            if (!DetermineSpellEffectiveness(state, CertainFailure))
            {
                return;
            }
        }
        else
        {
            if (reactions is not null)
            {
                // This reaction carries the cleaned local word, not the combatant's status as
                // currently stored.
                reactions.Add(new ScriptReaction(target, 0, 0, status, 2));
            }
            AddStatusEffectSpellExp(state, caster);

            // Lifting a curse also unequips cursed gear, and that call refreshes derived stats on
            // its own.
            if ((cured & 0b100) != 0)
            {
                UnequipAllItemsIfNotCursed(state, tables, target);
            }
        }

        // The cleaned word is unpacked back into the combatant, and derived stats are recomputed
        // once more after any unequip.
        defender.Status = DecodeStatus(status);
        DerivedStats.UpdateCombatantStats(state, target, tables.Data.Items);
    }

    /// <summary>rjt_UnequipAllItemsIfNotCursed (spells.asm:357-424): unequips the cursed
    /// equipped items, never removes them, then rjt_UpdateCombatantStats
    /// (sf2.asm:12808-12811)</summary>
    private static void UnequipAllItemsIfNotCursed(
        BattleState state, SpellTables tables, int combatant)
    {
        var fighter = PhysicalAttack.Find(state, combatant);
        // Works on a copy of the slot array and assigns it back whole, so Items changes only once.
        var items = (ItemSlot[])fighter.Items.Clone();
        for (int slot = 0; slot < items.Length; slot++)
        {
            // Skips slots that are not equipped and slots whose item equals 127, the
            // ItemEntryMaskIndex value.
            if (!items[slot].Equipped || items[slot].Item == ItemEntryMaskIndex)
            {
                continue;
            }
            if (tables.Data.Items[items[slot].Item].IsCursed)
            {
                // Only the Equipped flag is cleared; the item stays in its slot.
                items[slot] = items[slot] with { Equipped = false };
            }
        }
        fighter.Items = items;

        DerivedStats.UpdateCombatantStats(state, combatant, tables.Data.Items);
    }

    // --- the stat and resistance scripts (castspell.asm:384-625) -----------------------

    /// <summary>the Bit test and Negate (HOT) sequence of rjt_CastSpell_Boost and
    /// rjt_CastSpell_AttackUp (castspell.asm:357-391, 538-573)</summary>
    private static void Boost(
        BattleState state, int actor, int target, ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        // Sets the boost counter to its maximum. The cast misses only through the certain-failure
        // roll, and only when a boost bit was already set.
        if (!RaiseStatusCounter(state, defender, StatusBoost))
        {
            return;
        }
        // Recorded after the status write, so the reaction shows the raised counter. It uses flags
        // 2, like Heal, FairyTear and the item effects.
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
        AddStatusEffectSpellExp(state, caster);
    }

    /// <summary>
    /// Same sequence as Boost, but on the attack counter in bits 14-15.
    /// </summary>
    private static void AttackUp(
        BattleState state, int actor, int target, ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        if (!RaiseStatusCounter(state, defender, StatusAttack))
        {
            return;
        }
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
        AddStatusEffectSpellExp(state, caster);
    }

    /// <summary>castspell.asm:362-375, 552-569: the same Bit test and HOT on both stat
    /// commands</summary>
    private static bool RaiseStatusCounter(
        BattleState state, Combatant target, int mask)
    {
        int status = PhysicalAttack.EncodeStatus(target.Status);
        // The OR sets both bits of the counter to give the value 3. It is written back before the
        // check, so even a missed recast leaves the counter refreshed.
        target.Status = DecodeStatus(status | mask);
        // A fresh application always succeeds. With boost at 1, for example, the status holds
        // 0x1000, is set to 0x3000, and the result is whatever the certain-failure roll returns.
        if ((status & mask) == 0)
        {
            return true;
        }
        return DetermineSpellEffectiveness(state, CertainFailure);
    }

    /// <summary>rjt_CastSpell_Slow (castspell.asm:366-382)</summary>
    private static void Slow(
        BattleState state,
        int actor,
        int target,
        int resistance,
        ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        // Resistance 0 gives threshold 0, which any non-negative roll passes. Codes 1, 2 and 3
        // give 6, 7 and 8, and 8 is the certain-failure value.
        int threshold = resistance;
        if (threshold != 0)
        {
            threshold += ChanceToInflict;
        }
        if (!DetermineSpellEffectiveness(state, threshold))
        {
            return;
        }
        // Up to two rolls can happen: the resistance roll, then the certain-failure roll if the
        // target is already slowed.
        if (!RaiseStatusCounter(state, defender, StatusSlow))
        {
            return;
        }
        // Uses flags 1, as do Dispel, Muddle, Sleep, Desoul and the drained side of AbsorbMp.
        React(reactions, target, hp: 0, mp: 0, state, flags: 1);
        AddStatusEffectSpellExp(state, caster);
    }

    /// <summary>rjt_CastSpell_Dispel (castspell.asm:393-409): the threshold is 8
    /// whenever the target knows no spell</summary>
    private static void Dispel(
        BattleState state,
        int actor,
        int target,
        int resistance,
        ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        // A target that knows no spell gets threshold 8. Otherwise the threshold is resistance
        // plus 5, so code 0 gives 5 here, unlike Slow.
        int threshold = PhysicalAttack.SpellCount(defender) == 0
            ? CertainFailure
            : resistance + ChanceToInflict;
        if (!DetermineSpellEffectiveness(state, threshold))
        {
            return;
        }
        if (reactions is not null)
        {
            // The silence bits 8-9 appear only in the reaction word; defender.Status is not
            // changed by this method.
            reactions.Add(new ScriptReaction(
                target, 0, 0, PhysicalAttack.EncodeStatus(defender.Status) | StatusSilence, 1));
        }
        AddStatusEffectSpellExp(state, caster);
    }

    /// <summary>rjt_CastSpell_Muddle (castspell.asm:411-433, 220-221): a higher level also
    /// sets the second muddle bit; level 0 fails for certain on a target that already
    /// carries it</summary>
    private static void Muddle(
        BattleState state,
        int actor,
        int target,
        int resistance,
        ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        int threshold;
        int counters;
        // Level 1 and above use the resistance and add the muddle counter plus the Muddle2 bit
        // (0x38). Level 0 ignores resistance.
        if (state.Scratch.BattlesceneSpellLevel != 0)
        {
            threshold = resistance + ChanceToInflict;
            counters = StatusMuddle | StatusMuddle2;
        }
        else
        {
            int status = PhysicalAttack.EncodeStatus(defender.Status);
            threshold = CertainFailure;
            // At level 0 the threshold is 5, or 8 if the target already carries Muddle2.
            if ((status & StatusMuddle2) == 0)
            {
                threshold = ChanceToInflict;
            }
            counters = StatusMuddle;
        }
        if (!DetermineSpellEffectiveness(state, threshold))
        {
            return;
        }
        if (reactions is not null)
        {
            // As with Dispel, the new bits go only into the reaction word.
            reactions.Add(new ScriptReaction(
                target, 0, 0, PhysicalAttack.EncodeStatus(defender.Status) | counters, 1));
        }
        AddStatusEffectSpellExp(state, caster);
    }

    /// <summary>rjt_CastSpell_Desoul (castspell.asm:435-451): an immediate kill</summary>
    private static void Desoul(
        BattleState state,
        SpellTables tables,
        int actor,
        int target,
        int resistance,
        ICollection<ScriptReaction>? reactions)
    {
        // The threshold is resistance plus 5. There is no status-effect experience, only the kill
        // rewards.
        if (!DetermineSpellEffectiveness(state, resistance + ChanceToInflict))
        {
            return;
        }
        // Reports an HP change of short.MinValue, the most negative value the reaction can hold.
        React(reactions, target, hp: short.MinValue, mp: 0, state, flags: 1);
        PhysicalAttack.AddExpAndGoldForKill(state, tables.Physical, actor, target);
        // The frame is flagged after the rewards are added.
        PhysicalAttack.Frame(state).TargetDies = -1;
    }

    /// <summary>rjt_CastSpell_Sleep (castspell.asm:453-469)</summary>
    private static void Sleep(
        BattleState state,
        int actor,
        int target,
        int resistance,
        ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        if (!DetermineSpellEffectiveness(state, resistance + ChanceToInflict))
        {
            return;
        }
        if (reactions is not null)
        {
            // The sleep counter bits 6-7 are set to 3 only in the reaction word.
            reactions.Add(new ScriptReaction(
                target, 0, 0, PhysicalAttack.EncodeStatus(defender.Status) | StatusSleep, 1));
        }
        AddStatusEffectSpellExp(state, caster);
    }

    /// <summary>rjt_CastSpell_AbsorbMp (castspell.asm:10-18, 527-581): 3 plus Random(3),
    /// capped at the target's MP, drained from the target into the caster. There is no
    /// effectiveness roll and no resistance.</summary>
    internal static void AbsorbMp(
        BattleState state,
        int actor,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var caster = PhysicalAttack.Find(state, actor);
        var defender = PhysicalAttack.Find(state, target);
        // Drains 3 plus the roll. For example, a roll of 2 gives 5, capped to 4 when the target
        // holds only 4 MP.
        int drained = PhysicalAttack.RandomOrDebug(state, 3) + 3;
        if (defender.Mp < drained)
        {
            drained = defender.Mp;
        }
        // Records the target losing and the caster gaining the same amount, target first. Neither
        // combatant's Mp field is written here.
        React(reactions, target, hp: 0, mp: -drained, state, flags: 1);
        React(reactions, actor, hp: 0, mp: drained, state, flags: 2);
        // The caster earns status-effect experience even when nothing was drained.
        AddStatusEffectSpellExp(state, caster);
    }

    // --- stat spells (castspell.asm:645-862) -------------------------------------------

    private static void PowerWater(
        BattleState state,
        SpellTables tables,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var defender = PhysicalAttack.Find(state, target);
        // The reaction is added before the stat change and carries no amount; the raise itself is
        // written directly below.
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
        // Gains 2 plus the roll, clamped at 200, followed by a refresh of derived stats.
        int amount = PhysicalAttack.RandomOrDebug(state, 3) + 2;
        defender.Attack = defender.Attack with
        {
            Base = DerivedStats.IncreaseAndClampByte(defender.Attack.Base, amount,
                StatCapAtt)
        };
        DerivedStats.UpdateCombatantStats(state, target, tables.Data.Items);
    }

    private static void ProtectMilk(
        BattleState state,
        SpellTables tables,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var defender = PhysicalAttack.Find(state, target);
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
        int amount = PhysicalAttack.RandomOrDebug(state, 3) + 2;
        defender.Defense = defender.Defense with
        {
            Base = DerivedStats.IncreaseAndClampByte(defender.Defense.Base, amount,
                StatCapDef)
        };
        DerivedStats.UpdateCombatantStats(state, target, tables.Data.Items);
    }

    private static void QuickChicken(
        BattleState state,
        SpellTables tables,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var defender = PhysicalAttack.Find(state, target);
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
        // The agility base uses the seven-bit clamp with a cap of 100.
        int amount = PhysicalAttack.RandomOrDebug(state, 3) + 2;
        defender.Agility = defender.Agility with
        {
            Base = DerivedStats.IncreaseAndClamp7Bits(defender.Agility.Base, amount,
                StatCapAgiBase)
        };
        DerivedStats.UpdateCombatantStats(state, target, tables.Data.Items);
    }

    private static void RunningPimento(
        BattleState state,
        SpellTables tables,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var defender = PhysicalAttack.Find(state, target);
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
        // A move base of 9 gains nothing, 8 gains 1 and anything else gains 2. So 7 reaches 9, and
        // 9 stays at 9.
        int amount = defender.Move.Base switch { 9 => 0, 8 => 1, _ => 2 };
        defender.Move = defender.Move with
        {
            Base = DerivedStats.IncreaseAndClampByte(defender.Move.Base, amount,
                StatCapMov)
        };
        DerivedStats.UpdateCombatantStats(state, target, tables.Data.Items);
    }

    private static void CheerfulBread(
        BattleState state,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var defender = PhysicalAttack.Find(state, target);
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
        int amount = PhysicalAttack.RandomOrDebug(state, 3) + 2;
        // Raises HpMax only. Current HP and derived stats are left alone, which is why this effect
        // takes no tables.
        defender.HpMax = DerivedStats.IncreaseAndClampWord(defender.HpMax, amount,
            StatCapHp);
    }

    private static void BrightHoney(
        BattleState state,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var defender = PhysicalAttack.Find(state, target);
        // A target with zero max MP faces the certain-failure roll. If the roll passes, MpMax is
        // still raised.
        if (defender.MpMax == 0)
        {
            // rjt_MpMaxIsZero_MissMpEnhancing (castspell.asm:783-788)
            if (!DetermineSpellEffectiveness(state, CertainFailure))
            {
                return;
            }
        }
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
        int amount = PhysicalAttack.RandomOrDebug(state, 3) + 2;
        // Clamped at 200, with no derived-stat refresh afterwards.
        defender.MpMax = DerivedStats.IncreaseAndClampByte(defender.MpMax, amount,
            StatCapMp);
    }

    private static void BraveApple(
        BattleState state,
        SpellTables tables,
        int target,
        ICollection<ScriptReaction>? reactions)
    {
        var defender = PhysicalAttack.Find(state, target);
        // Experience is cleared before LevelUp.Apply, which reports its outcome in LevelUpResult.
        defender.Exp = 0;
        LevelUp.Apply(state, target, tables.Data);
        // When no level-up result is recorded, the certain-failure roll decides; any changes made
        // by Apply stay either way.
        if (state.Scratch.LevelUpResult[0] == NoLevelUp)
        {
            // rjt_NothingLearned_MissBraveApple (castspell.asm:846-850)
            if (!DetermineSpellEffectiveness(state, CertainFailure))
            {
                return;
            }
        }
        React(reactions, target, hp: 0, mp: 0, state, flags: 2);
    }

    /// <summary>
    /// Unpacks the status word. Bits 0-3 are the stun, poison, curse and Muddle2 flags, and each
    /// following pair of bits is one counter, from muddle up to attack, matching the Status masks.
    /// </summary>
    private static StatusEffects DecodeStatus(int word)
    {
        return new StatusEffects(
            (word & 0b0000_0001) != 0,
            (word & 0b0000_0010) != 0,
            (word & 0b0000_0100) != 0,
            (word & 0b0000_1000) != 0,
            (word >> 4) & 0b11,
            (word >> 6) & 0b11,
            (word >> 8) & 0b11,
            (word >> 10) & 0b11,
            (word >> 12) & 0b11,
            (word >> 14) & 0b11);
    }
}

/// <summary>
/// The battle inventory coordinates that action execution shares: the usable action list
/// of an ally (rjt_BuildUsableAttackAndItemMenus, item.asm:14-47) and its consequences for
/// the queued action.
/// </summary>
public readonly record struct UsableAttackAction(int Entry, int Slot);
