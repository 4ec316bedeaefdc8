using System.Collections.Immutable;
using SF2.Core.Data;

namespace SF2.Core.Battle.Rules;

/// <summary>UpdateCombatantStats (updatecombatantstats.asm:123): the
/// derived view the ROM keeps beside its base fields. Agility keeps its
/// two-turn bit (bit 7 of the 7-bit agility field) and its own clamp
/// (127 instead of 200).</summary>
public static class DerivedStats
{
    private const int StatCap = 200;
    private const int AgiCurrentCap = 127;
    /// <summary>
    /// Bit 7 ($80), the bit that AgilityMask ($7F) excludes.
    /// </summary>
    private const int TwoTurnBit = 0x08 << 4;
    private const int AgilityMask = 0x7F;
    private const int ProwessCriticalMask = 0x0F; // UPC bits 0-3
    private const int ProwessDoubleMask = 0b0011_0000; // UPC bits 4-5
    private const int ProwessCounterMask = 0b1100_0000; // UPC bits 6-7
    private const int ProwessLowerMask = 0b0000_0011;
    private const int ProwessDoubleShift = 4;
    private const int ProwessCounterShift = 6;
    /// <summary>
    /// Critical values of 8 and above mean no critical; IncreaseCriticalProwess leaves them
    /// untouched.
    /// </summary>
    private const int ProwessCriticalNone = 0b1000;
    private const int ProwessCritical125OneIn4 = 0b111;
    private const int EquipEffectsMaxIndex = 17; // EQUIPEFFECTS_MAX_INDEX
    // The null equip slot's item index.
    private const byte ItemNothing = 0x7F;

    /// <summary>
    /// Order matters: validate, restore current from base, apply status, then equipment. Because of
    /// the restore, repeated calls never accumulate bonuses. A refused effect throws before any
    /// field is written.
    /// </summary>
    public static void UpdateCombatantStats(BattleState state, int combatantIndex, ImmutableArray<ItemDefinition> items)
    {
        var c = CombatantAt(state, combatantIndex);
        RequireSupported(c, items);

        // 1. Restore: current = base (:154-159).
        c.Attack = c.Attack with { Current = c.Attack.Base };
        c.Defense = c.Defense with { Current = c.Defense.Base };
        c.Agility = c.Agility with { Current = c.Agility.Base };
        c.Move = c.Move with { Current = c.Move.Base };
        c.Resistance = c.Resistance with { Current = c.Resistance.Base };
        c.Prowess = c.Prowess with { Current = c.Prowess.Base };

        // Status amounts scale Base, not the running Current. With Base attack 40 and AttackUp 2:
        // 40 * 2 / 8 = 10, giving 50. With Base 7 and AttackUp 1: 7 / 8 truncates to 0.
        ApplyStatusEffectsOnStats(c);

        // 2. Equip effects over equipped, non-null slots (:130-140);
        // enemies stop at their one item (:136), curse is tracked on
        // allies only (:124-127).
        var cursed = false;
        foreach (var slot in AppliedSlots(c))
        {
            // IsEquipped already excluded $7F. Any other item index must lie within items.
            var item = items[slot.Item];
            foreach (var effect in item.AppliedEquipEffects)
                ApplyEquipEffect(c, effect);
            if (c.Side == Side.Ally && item.IsCursed)
                cursed = true;
        }
        c.Status = c.Status with { Curse = cursed };
    }

    /// <summary>Refuses equip effect codes the ROM has no handler for, over
    /// the slots that are applied: the first equipped one for enemies,
    /// every equipped one for allies (:130-148).</summary>
    internal static void RequireSupported(Combatant c, ImmutableArray<ItemDefinition> items)
    {
        foreach (var slot in AppliedSlots(c))
        {
            var item = items[slot.Item];
            foreach (var effect in item.AppliedEquipEffects)
            {
                // Skip entries pass whatever their code value.
                if (effect.Code == EquipEffectCode.Skip) continue;

                // Codes 17 and above are refused. Lower codes pass.
                if ((byte)effect.Code >= EquipEffectsMaxIndex)
                    throw new NotSupportedException(
                        $"{nameof(DerivedStats)}: equipped item {slot.Item} " +
                        $"has equip effect code {(byte)effect.Code}; the " +
                        $"ROM loops forever at EQUIPEFFECTS_MAX_INDEX " +
                        $"({EquipEffectsMaxIndex}) and above " +
                        $"(updatecombatantstats.asm:131-135)");
            }
        }
    }

    /// <summary>First equipped slot of the type (the enemy scan takes the
    /// slot-4 sword too, :136).</summary>
    internal static int EquippedItemOfType(Combatant c, ImmutableArray<ItemDefinition> items, ItemTypeFlags type)
    {
        // Unlike AppliedSlots, this scans every slot for enemies too. It returns -1 when no
        // equipped slot matches.
        foreach (var slot in c.Items)
            if (IsEquipped(slot) && (items[slot.Item].Type & type) != 0)
                return slot.Item;
        return -1;
    }

    /// <summary>TestItemEquipStatus: equipped with a real item (equip
    /// bit = $2E/$3E on allies, $2A/$3A on enemies, $7F = nothing).
    /// [sf2-re defines EquipBitsArray/test_item_equip_bit,
    /// memory-variables.md; TestItemEquipStatus.asm.]</summary>
    internal static bool IsEquipped(ItemSlot slot) => slot.Equipped && slot.Item != ItemNothing;

    /// <summary>The slots UpdateCombatantStats applies (:130-140): the
    /// first equipped one for enemies, every equipped one for allies.</summary>
    /// <returns>Materialized rather than an iterator: callers
    /// unsupported-check and then mutate the same slot list in
    /// place.</returns>
    internal static List<ItemSlot> AppliedSlots(Combatant c)
    {
        var slots = new List<ItemSlot>();
        foreach (var slot in c.Items)
        {
            if (!IsEquipped(slot))
                continue;

            slots.Add(slot);
            // Enemies stop at their first equipped slot, even when that item carries no effects.
            if (c.Side == Side.Enemy)
                break;
        }
        return slots;
    }

    internal static Combatant CombatantAt(BattleState state, int combatantIndex)
    {
        // Enemies are $80-$9F (O.ENEMY @ $80, battlefield.asm:191);
        // $A0-$FF only read CURRENT_GOLD's neighbours through
        // CombatantArrays, so the reproduction names them.
        if (combatantIndex is < 0 or > 31 and < 0x80 or > 159)
            throw new NotSupportedException(
                $"{nameof(DerivedStats)}: combatant index {combatantIndex} " +
                $"is not a combatant slot (allies $00-$1F, enemies $80-$9F; " +
                $"the ROM halts on other indices, and $A0 addresses " +
                $"CURRENT_GOLD)");

        return state.Combatants.Single(x => x.Index == combatantIndex);
    }

    /// <summary>ApplyStatusEffectsOnStats (:385-477): shifts and masked
    /// amounts, Att/Move clamping to 200 after subtraction, Agi two-turn
    /// bit preserved.</summary>
    private static void ApplyStatusEffectsOnStats(Combatant c)
    {
        var s = c.Status;

        c.Attack = c.Attack with { Current = IncreaseAndClampByte(c.Attack.Current, c.Attack.Base * s.AttackUp / 8, StatCap) };
        c.Defense = c.Defense with { Current = IncreaseAndClampByte(c.Defense.Current, c.Defense.Base * s.Boost / 8, StatCap) };
        // Boost raises agility through the 7-bit clamp (cap 127), keeping the two-turn bit.
        c.Agility = c.Agility with { Current = IncreaseAndClamp7Bits(c.Agility.Current, c.Agility.Base * s.Boost / 8, AgiCurrentCap) };

        // Slow is subtracted after Boost was added, both scaled from Base.
        c.Defense = c.Defense with { Current = DecreaseAndClampByte(c.Defense.Current, c.Defense.Base * s.Slow / 8, StatCap) };
        c.Agility = c.Agility with { Current = DecreaseAndClampByte(c.Agility.Current, c.Agility.Base * s.Slow / 8, StatCap) };
        if (s.Stun)
        {
            // Stun takes 1 Move and 5 Agility, floored at 0.
            c.Move = c.Move with { Current = DecreaseAndClampByte(c.Move.Current, 1, StatCap) };
            c.Agility = c.Agility with { Current = DecreaseAndClampByte(c.Agility.Current, 5, StatCap) };
        }
    }

    private static void ApplyEquipEffect(Combatant c, EquipEffect effect)
    {
        var value = effect.Parameter;
        switch (effect.Code)
        {
            // These codes change no derived stat here.
            case EquipEffectCode.Skip:
                break;
            case EquipEffectCode.None:
            case EquipEffectCode.HpRecovery:
            case EquipEffectCode.MpRecovery:
                break;
            case EquipEffectCode.IncreaseCritical:
                c.Prowess = c.Prowess with { Current = IncreaseCriticalProwess(c.Prowess.Current, value) };
                break;
            case EquipEffectCode.IncreaseDouble:
                c.Prowess = c.Prowess with { Current = IncreaseDoubleAttackProwess(c.Prowess.Current, value) };
                break;
            case EquipEffectCode.IncreaseCounter:
                c.Prowess = c.Prowess with { Current = IncreaseCounterAttackProwess(c.Prowess.Current, value) };
                break;
            case EquipEffectCode.IncreaseAtt:
                c.Attack = c.Attack with { Current = IncreaseAndClampByte(c.Attack.Current, value, StatCap) };
                break;
            case EquipEffectCode.IncreaseDef:
                c.Defense = c.Defense with { Current = IncreaseAndClampByte(c.Defense.Current, value, StatCap) };
                break;
            case EquipEffectCode.IncreaseAgi:
                c.Agility = c.Agility with { Current = IncreaseAndClamp7Bits(c.Agility.Current, value, AgiCurrentCap) };
                break;
            case EquipEffectCode.IncreaseMov:
                c.Move = c.Move with { Current = IncreaseAndClampByte(c.Move.Current, value, StatCap) };
                break;
            case EquipEffectCode.DecreaseAtt:
                c.Attack = c.Attack with { Current = DecreaseAndClampByte(c.Attack.Current, value, StatCap) };
                break;
            case EquipEffectCode.DecreaseDef:
                c.Defense = c.Defense with { Current = DecreaseAndClampByte(c.Defense.Current, value, StatCap) };
                break;
            case EquipEffectCode.DecreaseAgi:
                c.Agility = c.Agility with { Current = DecreaseAndClampByte(c.Agility.Current, value, StatCap) };
                break;
            case EquipEffectCode.DecreaseMov:
                c.Move = c.Move with { Current = DecreaseAndClampByte(c.Move.Current, value, StatCap) };
                break;
            case EquipEffectCode.SetCritical:
                c.Prowess = c.Prowess with { Current = SetCriticalProwess(c.Prowess.Current, value) };
                break;
            case EquipEffectCode.SetDouble:
                c.Prowess = c.Prowess with { Current = SetDoubleAttackProwess(c.Prowess.Current, value) };
                break;
            case EquipEffectCode.SetCounter:
                c.Prowess = c.Prowess with { Current = SetCounterAttackProwess(c.Prowess.Current, value) };
                break;
            default:
                throw new NotSupportedException(
                    $"{nameof(DerivedStats)}: equip effect code " +
                    $"{(byte)effect.Code} has no handler " +
                    $"({nameof(RequireSupported)} should have refused it)");
        }
    }

    // Raises or lowers a Prowess counter by a signed bit-field delta,
    // caps at the field's lower mask, then writes the result back into
    // the field's slice of the 8-bit UPC byte. [sf2-re SetCombatantCriticalAttacksEffect.asm,
    // IncreaseCombatantDoubleAttackEffect.asm, IncreaseCombatantCounterAttackEffect.asm]

    /// <summary>IncreaseCombatantCriticalAttacksEffect:433-459. A counter
    /// at DMGEXT_NONE's threshold or above is left alone; a sum reaching
    /// it caps one below.</summary>
    private static int IncreaseCriticalProwess(int prowess, int value)
    {
        // Counter 5 + 2 = 7 is kept; 5 + 3 = 8 caps to 7. A delta taking it below zero wraps to
        // 255 and also caps to 7.
        var counter = prowess & ProwessCriticalMask;
        if (counter < ProwessCriticalNone)
        {
            var added = counter + value & 0xFF;
            counter = added < ProwessCriticalNone ? added : ProwessCritical125OneIn4;
        }
        // Bits 4-7 (double and counter) are kept; only bits 0-3 change.
        return prowess & (ProwessDoubleMask | ProwessCounterMask) | counter;
    }

    /// <summary>IncreaseCombatantSomeAttacksEffect.asm. Unlike the
    /// critical chance, equip updates cap the Double and Counter counters
    /// at 3 with no disable branch.</summary>
    private static int IncreaseDoubleAttackProwess(int prowess, int value)
    {
        // Counter 2 + 1 = 3 is kept; 2 + 2 = 4 caps to 3. Going below zero wraps and also caps to
        // 3.
        var counter = prowess >> ProwessDoubleShift & ProwessLowerMask;
        var added = counter + value & 0xFF;
        counter = added < ProwessLowerMask + 1 ? added : ProwessLowerMask;
        return prowess & (ProwessCriticalMask | ProwessCounterMask) | counter << ProwessDoubleShift;
    }

    /// <summary>IncreaseCombatantRetaliatingEffect.asm, the Counter
    /// counter's IncreaseCombatantSomeAttacksEffect sibling.</summary>
    private static int IncreaseCounterAttackProwess(int prowess, int value)
    {
        var counter = prowess >> ProwessCounterShift & ProwessLowerMask;
        var added = counter + value & 0xFF;
        counter = added < ProwessLowerMask + 1 ? added : ProwessLowerMask;
        return prowess & (ProwessCriticalMask | ProwessDoubleMask) | counter << ProwessCounterShift;
    }

    /// <summary>SetCombatantCriticalAttacksEffect.asm: the same merge, with
    /// a literal value instead of an add.</summary>
    private static int SetCriticalProwess(int prowess, int value) =>
        prowess & (ProwessDoubleMask | ProwessCounterMask) | value & ProwessCriticalMask;

    /// <summary>
    /// The value is cut to 2 bits before the shift: 5 sets 1.
    /// </summary>
    private static int SetDoubleAttackProwess(int prowess, int value) =>
        prowess & (ProwessCriticalMask | ProwessCounterMask) | (value & ProwessLowerMask) << ProwessDoubleShift;

    private static int SetCounterAttackProwess(int prowess, int value) =>
        prowess & (ProwessCriticalMask | ProwessDoubleMask) | (value & ProwessLowerMask) << ProwessCounterShift;

    /// <summary>IncreaseAndClampByte (:250-252, :294-300): adds the low
    /// byte of the amount, caps at max when the sum passes a byte or is
    /// not below max.</summary>
    internal static int IncreaseAndClampByte(int current, int amount, int max)
    {
        // Only the amount's low byte is added: $105 adds 5. 190 + 20 = 210 reaches 200 and returns
        // 200.
        var sum = current + (amount & 0xFF);
        return sum > 0xFF || sum >= (max & 0xFF) ? max & 0xFF : sum;
    }

    /// <summary>IncreaseAndClamp7Bits (:258-260, :317-323): same clamp as
    /// IncreaseAndClampByte but the two-turn bit passes through.</summary>
    internal static int IncreaseAndClamp7Bits(int current, int amount, int max)
    {
        var sum = (current & AgilityMask) + (amount & 0xFF);
        // $85 (two-turn bit, agility 5) + 10 gives $8F. Any sum reaching 127 gives $80 | 127 =
        // $FF.
        return (current & TwoTurnBit) | (sum > 0xFF || sum >= max ? max : sum);
    }

    /// <summary>DecreaseAndClampByte (:268, :341-347): negative clamps at 0,
    /// then at max.</summary>
    internal static int DecreaseAndClampByte(int current, int amount, int max)
    {
        var diff = current - (amount & 0xFF);
        // 3 - 5 gives 0. 230 - 10 = 220 still clamps to 200.
        return diff < 0 ? 0 : diff >= (max & 0xFF) ? max & 0xFF : diff;
    }

    /// <summary>IncreaseAndClampWord (:249-251), IncreaseTowards9999.asm:
    /// a 16-bit add that clamps at max unless the wrapped sum is
    /// nonnegative and below it.</summary>
    internal static int IncreaseAndClampWord(int current, int amount, int max)
    {
        // Max 9999: 0x7FFF + 1 = 0x8000 returns 9999. 0xFFFF + 2 wraps to 1 and returns 1.
        var sum = current + amount & 0xFFFF;
        return sum < 0x8000 && sum < max ? sum : max;
    }

    /// <summary>DecreaseAndClampWord (IncreaseAndClampWord.asm,
    /// DecreaseTowardsMin.asm): at or below the min clamps to it, above
    /// the max clamps to it.</summary>
    internal static int DecreaseAndClampWord(int current, int amount, int min, int max)
    {
        var diff = current - amount;
        // A difference equal to min also returns min.
        if (diff <= min) return min;
        return diff > max ? max : diff;
    }
}
