using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Random;

namespace SF2.Core.Battle.Rules;

/// <summary>Outcome of <see cref="AfterTurnEffects.Process"/>.</summary>
public sealed record AfterTurnResult(bool Exhausted);

/// <summary>
/// FUN_00024e8a: the effects a member suffers when its turn ends, in ROM order: the stun check, sleep,
/// muddle and silence down ticks, slow / attack up / boost decay, the staffs' and ring's hp and mp
/// regeneration, and poison. Dead members return early.
/// </summary>
public static class AfterTurnEffects
{
    private const int PoisonDamage = 2;

    /// <summary>Range of the draw whose zero clears a stun.</summary>
    private const int ChanceToNoLongerBeStunned = 2;

    private const int HolyStaffHpRecovery = 2;
    private const int MysteryStaffMpRecovery = 2;
    private const int LifeRingHpRecovery = 5;

    private const int ItemHolyStaff = 97;
    private const int ItemMysteryStaff = 100;
    private const int ItemLifeRing = 124;

    private const int MuddleUnit = 0x10;
    private const int MuddleMask = 0b0011_0000;
    private const int SleepUnit = 0x40;
    private const int SleepMask = 0b1100_0000;
    private const int SilenceUnit = 0x100;
    private const int SilenceMask = 0b0011_0000_0000;

    /// <summary>
    /// Runs the turn-end effects for one on-field combatant and returns whether its poison killed it.
    /// </summary>
    public static AfterTurnResult Process(
        BattleState state, int combatantIndex, ImmutableArray<ItemDefinition> items)
    {
        Combatant combatant = state.Combatants.Single(x => x.Index == combatantIndex);

        // The check only runs for living members, since dead ones return before anything else is
        // read.
        if (combatant.Hp != 0)
        {
            DerivedStats.RequireSupported(combatant, items);
        }

        // Cleared before the dead check, so even a dead member's call leaves the list empty.
        state.Scratch.DeadCombatants = [];

        if (combatant.Hp == 0)
        {
            return new AfterTurnResult(Exhausted: false);
        }

        StatusEffects status = combatant.Status;

        if (status.Stun && Sf2Random.Draw(state, ChanceToNoLongerBeStunned) == 0)
        {
            status = status with { Stun = false };
        }

        // FUN_00024fc0: a draw from (sleep * #$40) with neither of bits 6 and 7 set wakes the target,
        // any other counts the sleep down
        if (status.Sleep != 0)
        {
            // The range grows with the counter: sleep 3 draws from 192 (3 * 64).
            int roll = Sf2Random.Draw(state, status.Sleep * SleepUnit);
            status = (roll & SleepMask) == 0
                ? status with { Sleep = 0 }
                : status with { Sleep = status.Sleep - 1 };
        }

        // FUN_00024ec0: a draw from (muddle * #$10) with neither of bits 4 and 5 set un-muddles the target
        // and clears the strike-twice flag, any other counts the muddle down
        if (status.Muddle != 0)
        {
            int roll = Sf2Random.Draw(state, status.Muddle * MuddleUnit);
            status = (roll & MuddleMask) == 0
                ? status with { Muddle = 0, Muddle2 = false }
                : status with { Muddle = status.Muddle - 1 };
        }

        // FUN_00024f08: a draw from (silence * #$100)
        if (status.Silence != 0)
        {
            int roll = Sf2Random.Draw(state, status.Silence * SilenceUnit);
            status = (roll & SilenceMask) == 0
                ? status with { Silence = 0 }
                : status with { Silence = status.Silence - 1 };
        }

        if (status.Slow != 0)
        {
            status = status with { Slow = status.Slow - 1 };
        }

        if (status.AttackUp != 0)
        {
            status = status with { AttackUp = status.AttackUp - 1 };
        }

        if (status.Boost != 0)
        {
            status = status with { Boost = status.Boost - 1 };
        }

        // The ticked status is stored before regeneration and poison, so the counters fall even on
        // a poison kill.
        combatant.Status = status;

        // The Holy Staff and the Life Ring add up when both are worn: 7 hp, clamped to HpMax.
        if (DerivedStats.EquippedItemOfType(combatant, items, ItemTypeFlags.Weapon) == ItemHolyStaff)
        {
            combatant.Hp = DerivedStats.IncreaseAndClampWord(combatant.Hp, HolyStaffHpRecovery, combatant.HpMax);
        }

        if (DerivedStats.EquippedItemOfType(combatant, items, ItemTypeFlags.Weapon) == ItemMysteryStaff)
        {
            combatant.Mp = DerivedStats.IncreaseAndClampByte(combatant.Mp, MysteryStaffMpRecovery, combatant.MpMax);
        }

        if (DerivedStats.EquippedItemOfType(combatant, items, ItemTypeFlags.Ring) == ItemLifeRing)
        {
            combatant.Hp = DerivedStats.IncreaseAndClampWord(combatant.Hp, LifeRingHpRecovery, combatant.HpMax);
        }

        // FUN_00024f39: poison damage; a kill is recorded in the scratch's dead combatants
        bool killed = false;
        // Poison is never cleared here; it takes 2 hp and stops at 0, so a member with 1 hp dies.
        if (status.Poison)
        {
            combatant.Hp = DerivedStats.DecreaseAndClampWord(combatant.Hp, PoisonDamage, 0, combatant.HpMax);
            killed = combatant.Hp == 0;
            if (killed)
            {
                state.Scratch.DeadCombatants = [(byte)combatantIndex];
            }
        }

        // Stats are refreshed for every living member, whether or not poison killed it.
        DerivedStats.UpdateCombatantStats(state, combatantIndex, items);
        return new AfterTurnResult(killed);
    }
}
