using SF2.Core.Script;

namespace SF2.Core.Battle.Rules;

/// <summary>EnemyDefeatedCutscenes + the two ExecuteBattleEndCutscene*
/// callers (battleflow.asm:2768, 2905): when a battle's first enemy (its
/// leader) has fallen while Bowie still stands, the battle's
/// enemy-defeated script plays unless the battle is already completed,
/// and in leader battles every enemy still standing joins the dead
/// list.</summary>
public static class EnemyDefeatedCutscenes
{
    private const int Bowie = 0;
    private const int FirstEnemy = 0x80;
    private const int EnemyCount = 32;
    private const int BattleCompletedFlagsStart = 500;

    /// <summary>The script label of a battle's enemy-defeated
    /// entry.</summary>
    public static string EntryName(int battle) => $"EnemyDefeated/{battle}";

    /// <summary>The event gate finished; return the victory script when the
    /// dead battle has one.</summary>
    public static IReadOnlyList<ScriptEvent> Execute(BattleState state, ScriptSet? scripts)
    {
        // The gates run in this order. With Bowie down, nothing changes, not even the dead list.
        if (Slot(state, Bowie).Hp is 0)
            return []; // Bowie down: nothing fires
        if (Slot(state, FirstEnemy).Hp is not 0)
            return []; // leader still standing
        if (state.Battle is not { } battle)
            return [];

        // The completed flag for battle 12 is 512. A completed battle plays no script, yet its
        // standing enemies are still listed below.
        var events = GameFlags.Check(state, BattleCompletedFlagsStart + battle)
            ? (IReadOnlyList<ScriptEvent>)[] : PlayScript(state, battle, scripts);

        // Leader battles end here: every enemy still standing joins the
        // dead list.
        if (!LeaderPresent.Contains(battle))
            return events;

        var dead = state.Scratch.DeadCombatants.ToList();
        // Slot $80 is already at 0 HP here, so it is not re-added. Enemies already on the list
        // with HP left are added again.
        for (var i = 0; i < EnemyCount; i++)
            if (Slot(state, FirstEnemy + i).Hp is not 0)
                dead.Add((byte)(FirstEnemy + i));
        state.Scratch.DeadCombatants = [.. dead];

        return events;
    }

    private static IReadOnlyList<ScriptEvent> PlayScript(
        BattleState state, int battle, ScriptSet? scripts)
    {
        var entry = EntryName(battle);
        // Null scripts, or a missing entry, fall through to the checks below.
        if (scripts is { } set && set.Entries.TryGetValue(entry, out var label))
            return ScriptMachine.Run(set, label, state);

        // Only these battles require the script; any other battle returns no events.
        if (ScriptedBattles.Contains(battle))
            throw new NotSupportedException(
                $"battle {battle}: the enemy leader's death plays its end " +
                $"script (battleendcutscenesstart.asm:24-32), and no script " +
                $"\"{entry}\" was imported");

        return [];
    }

    private static Combatant Slot(BattleState state, int index) =>
        BattlefieldGrid.CombatantAt(state, index);

    // Battles whose leader's death requires an imported end script.
    private static readonly int[] ScriptedBattles = [5, 12, 43];

    // Battles whose first enemy is the leader whose death ends the battle.
    private static readonly HashSet<int> LeaderPresent = [
        12, 13, 15, 16, 18, 19, 21, 22, 23,
        26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42,
        43, 44,
    ];
}
