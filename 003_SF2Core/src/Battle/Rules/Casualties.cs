using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Script;

namespace SF2.Core.Battle.Rules;

/// <summary>ProcessKilledCombatants (battleflow.asm:2314): every combatant
/// that died this turn.</summary>
public static class Casualties
{
    private const int AllyCount = 30;
    private const int EnemyStart = 0x80;
    private const int EnemyCount = 32;
    private const int MaxAllyIndex = 31; // AdvanceToNextAllyInCombatant.asm:61
    private const int MaxEnemyIndex = 159;
    private const int KillsDefeatsCap = 9999; // IncreaseTowards9999.asm

    /// <summary>ProcessKilledCombatants' deciders convention
    /// (battleflow.asm:2342, update.asm:601) lives in exactly one place.</summary>
    public static RemainingCombatants CountRemaining(BattleState state)
    {
        var allies = 0;
        var enemies = 0;
        for (var i = 0; i < AllyCount; i++)
            if (Find(state, i).IsActive) allies++;
        for (var i = 0; i < EnemyCount; i++)
            if (Find(state, EnemyStart + i).IsActive) enemies++;
        // Worthless Party (LOE3): a dead first ally ends the battle even
        // with someone else alive. This is the one place the frontier
        // deciders merge, so the HP test extends exactly here.
        if (Find(state, 0).Hp == 0) allies = 0;
        return new(allies, enemies);
    }

    /// <summary>
    /// Every check runs over the whole list before the write loop, so a refused entry throws with
    /// no counter, position or status changed.
    /// </summary>
    public static void ProcessKilled(BattleState state, CasualtyReport report, ImmutableArray<ItemDefinition> items)
    {
        foreach (var listed in report.DeadList) RequireCombatant(listed);
        // Kills are only counted for dead enemies, so the killer byte is checked only when the
        // list holds one.
        if (report.DeadList.Any(IsEnemyEntry)) RequireKiller(report.FirstAlly);

        // UpdateCombatantStats runs before anything else (:2343) and
        // refuses equip-effect codes the ROM would loop on forever
        // Prepared before anything writes, like the ROM's order.
        foreach (var listed in report.DeadList)
            DerivedStats.RequireSupported(Find(state, listed), items);

        // A counter needs a killer to count (divu by zero in the ROM).
        foreach (var listed in report.DeadList)
            RequireCounter(state, report, listed);

        foreach (var listed in report.DeadList)
        {
            var dead = Find(state, listed);
            if (IsEnemyEntry(listed))
            {
                // A killer index of $80 or above is an enemy and counts no kill; $20-$7F was
                // already refused by RequireKiller.
                if (report.FirstAlly < EnemyStart)
                {
                    var killer = Find(state, report.FirstAlly);
                    // RequireCounter guaranteed Kills is non-null here. An enemy listed twice
                    // credits the killer twice.
                    killer.Kills = IncreaseClamped(killer.Kills!.Value);
                }
            }
            else
            {
                dead.Defeats = IncreaseClamped(dead.Defeats!.Value);
            }

            // X = -1 is the off-screen mark that EnemyActivation skips. Status is cleared before
            // the recompute so no status modifier is reapplied to the dead.
            dead.X = -1;
            dead.Y = -1;
            dead.Status = StatusEffects.None;
            DerivedStats.UpdateCombatantStats(state, listed, items);
        }
    }

    /// <summary>Enemy entries are $80 and above, negative as a signed
    /// byte.</summary>
    private static bool IsEnemyEntry(byte listed) => (sbyte)listed < 0;

    /// <summary>
    /// Single throws when no combatant, or more than one, has this Index.
    /// </summary>
    private static Combatant Find(BattleState state, int index) =>
        state.Combatants.Single(c => c.Index == index);

    private static void RequireCombatant(byte listed)
    {
        // The ROM reads any listed byte through CombatantArrays offset
        // tables (:2345-2352), so bytes past the combatant slots would
        // read other RAM, which isn't modeled.
        var unmodeled = IsEnemyEntry(listed)
            ? listed <= MaxEnemyIndex : listed <= MaxAllyIndex;
        if (!unmodeled)
            throw new NotSupportedException(
                $"ProcessKilledCombatants: dead list entry " +
                $"${listed:X2} is not a combatant slot (ally $00-$1F or " +
                $"enemy $80-$9F; $A0 and above address other RAM, e.g. " +
                $"CURRENT_GOLD)");
    }

    private static void RequireKiller(byte firstAlly)
    {
        // The killer index is an ally's ($00-$1F); an enemy index counts
        // no kill.
        if (firstAlly < EnemyStart && firstAlly > MaxAllyIndex)
            throw new NotSupportedException(
                $"ProcessKilledCombatants: killer ${firstAlly:X2} " +
                $"is not an ally index (the ROM halts on it)");
    }

    /// <summary>Every listed death needs a projected counter: the killer's
    /// Kills for a dead enemy, the dead ally's own Defeats otherwise.</summary>
    private static void RequireCounter(BattleState state, CasualtyReport report, byte listed)
    {
        if (IsEnemyEntry(listed))
        {
            if (report.FirstAlly < EnemyStart
                && Find(state, report.FirstAlly).Kills is null)
                throw new NotSupportedException(
                    $"ProcessKilledCombatants: killer " +
                    $"{report.FirstAlly} has no projected {nameof(Combatant.Kills)} counter");
        }
        else if (Find(state, listed).Defeats is null)
        {
            throw new NotSupportedException(
                $"ProcessKilledCombatants: ally {listed} has no " +
                $"projected {nameof(Combatant.Defeats)} counter");
        }
    }

    /// <summary>IncreaseTowards9999.asm: a 16-bit increment that caps at
    /// 9999 unless the wrapped result is nonnegative and below it.</summary>
    private static int IncreaseClamped(int value)
    {
        // 9998 + 1 = 9999 is not below the cap, so it returns 9999. 0x7FFF + 1 = 0x8000 is
        // negative as a word, so it also returns 9999.
        var result = value + 1 & 0xFFFF;
        return result < 0x8000 && result < KillsDefeatsCap ? result : KillsDefeatsCap;
    }
}
