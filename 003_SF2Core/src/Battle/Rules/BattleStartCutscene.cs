using System;
using System.Collections.Generic;
using SF2.Core.Script;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// The battle start cutscene (SetupAndRunBattleStartCutscene,
/// battlecutscenes.asm:1538-1561): the scripted per-battle intros, run once on the
/// first battle and flagged so every retry skips (battlestartcutscenesstart.asm).
/// The engine names each intro BattleStart/NN; a battle without an imported intro
/// is flagged and stays silent.
/// </summary>
public static class BattleStartCutscene
{
    /// <summary>CUTSCENE_BATTLE_START_INTRO_FLAGS_START (battlestartcutscenesstart.asm:15-17).</summary>
    private const int IntroFlagsStart = 450;

    /// <summary>
    /// The battles whose intro must have an imported script
    /// (battlestartcutscenesstart.asm:18-23).
    /// </summary>
    private static readonly int[] ScriptedBattles = [27];

    /// <summary>The intro's entry name, by battle id.</summary>
    public static string EntryName(int battle) => $"BattleStart/{battle}";

    /// <summary>The completion flag of one battle's intro (battlestartcutscenesstart.asm:15-17).</summary>
    public static int FlagOf(int battle) => IntroFlagsStart + battle;

    /// <summary>
    /// SetupAndRunBattleStartCutscene (battlecutscenes.asm:1538-1545): the flags the
    /// prepare routine tests, then the machine's BattleStart/NN entry.
    /// </summary>
    public static IReadOnlyList<ScriptEvent> Execute(BattleState state, ScriptSet? scripts)
    {
        // Outside a battle nothing runs and no flag is set.
        if (state.Battle is not { } battle) return Array.Empty<ScriptEvent>();
        // The flag is 450 plus the battle, so battle 27 uses flag 477. Once it is set, every later
        // call returns nothing.
        if (GameFlags.Check(state, FlagOf(battle))) return Array.Empty<ScriptEvent>();
        // ACCURACY: a listed battle without an imported script is refused; any other
        // battle without one is flagged and skipped.
        var name = EntryName(battle);
        // A null script set counts the same as a missing entry.
        bool imported = scripts is not null && scripts.Entries.ContainsKey(name);
        // This throw comes before the flag is set, so once the script is imported the intro still
        // plays.
        if (!imported && Array.IndexOf(ScriptedBattles, battle) >= 0)
            throw new NotSupportedException(
                $"battle {battle}: the battle start cutscene plays its script " +
                "(battlestartcutscenesstart.asm:20-27), and no script " +
                $"\"{name}\" was imported");
        // The flag is set before the script runs, so an exception from ScriptMachine.Run leaves
        // the intro flagged.
        GameFlags.Set(state, FlagOf(battle));
        return imported
            ? ScriptMachine.Run(scripts!, scripts!.Entries[name], state)
            : Array.Empty<ScriptEvent>();
    }
}
