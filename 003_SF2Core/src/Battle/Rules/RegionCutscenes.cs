using System;
using System.Collections.Generic;
using SF2.Core.Script;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// What a triggered battle-round-start script did to the machine: the
/// region that fired, the flag it set and the script it ran.
/// </summary>
/// <param name="Region">The region that was triggered.</param>
/// <param name="Flag">
/// The flag the cutscene set when it fired. Without the flag the same
/// cutscene would fire at the start of every round of the battle.
/// </param>
/// <param name="Script">The script it ran.</param>
/// <param name="Events">What that script did.</param>
public sealed record RegionCutscenePlayed(
    int Region,
    int Flag,
    string Script,
    IReadOnlyList<ScriptEvent> Events);

/// <summary>
/// The battle region cutscenes: scripts keyed by battle and by the region the
/// party has stepped on.
/// </summary>
/// <remarks>
/// A cutscene plays only in its own battle, only once its region has been
/// activated, and only while its flag is still clear.
/// </remarks>
public static class RegionCutscenes
{
    /// <summary>
    /// The first region flag; a region's flag is this plus the region's index.
    /// </summary>
    private const int RegionFlagsStart = 0x5A;

    private const int BattleToMoun = 0x20;        // 32
    private const int BattleVersusOddEye = 0x28;  // 40

    private const string JaroJoins =
        "rbcs_battle32 (Jaro leaves the enemy leader's side, takes the place of enemy 15 and joins the Force; flag 386)";

    /// <summary>The table, in the order it is searched.</summary>
    public static IReadOnlyList<Entry> Entries => Table;

    /// <summary>
    /// Find returns the first match, so at most one cutscene fires per round. Both battle 32
    /// regions share flag 386, so whichever fires first also stops the other. In battle 40 with
    /// both regions stepped on, region 0 plays this round and region 1 the next, once flag 387 is
    /// set.
    /// </summary>
    static readonly Entry[] Table =
    [
        new(BattleToMoun, 0, 386, JaroJoins),
        new(BattleToMoun, 1, 386, JaroJoins),
        new(BattleVersusOddEye, 0, 387,
            "rbcs_battle40_1 (the Odd Eye battle's first set of map block changes; flag 387)"),
        new(BattleVersusOddEye, 1, 388,
            "rbcs_battle40_2 (the Odd Eye battle's second set of map block changes; flag 388)"),
    ];

    /// <summary>
    /// The script name for one battle/region pair.
    /// </summary>
    public static string EntryName(int battle, int region) => $"RegionActivated/{battle}/{region}";

    /// <summary>
    /// The cutscene the next round-start trigger check would fire for this
    /// battle state, or null when none would - wrong battle, the flag already
    /// set, or the region not yet stepped on.
    /// </summary>
    public static Entry? Find(BattleState state)
    {
        // With no battle set, nothing can fire.
        if (state.Battle is not { } battle) return null;

        foreach (var entry in Table)
        {
            // Only the current battle's entries count. The region check below reads flag
            // RegionFlagsStart plus the region index, so region 1 reads 0x5B (91).
            if (entry.Battle != battle) continue;
            // Already played.
            if (GameFlags.Check(state, entry.Flag)) continue;
            // The region the party must have stepped on.
            if (!GameFlags.Check(state, RegionFlagsStart + entry.Region)) continue;
            return entry;
        }
        return null;
    }

    /// <summary>
    /// Runs whatever cutscene the next round-start trigger check would fire,
    /// or returns null when no region has been stepped on - or the one that
    /// has was already played (that is why the flag exists).
    /// </summary>
    public static RegionCutscenePlayed? Run(BattleState state, ScriptSet? scripts)
    {
        var entry = Find(state);
        if (entry is null) return null;

        // Battle 32, region 1 gives "RegionActivated/32/1".
        var name = EntryName(entry.Battle, entry.Region);
        // A null script set only matters when a cutscene is due. A due cutscene without its script
        // throws rather than being skipped, and the flag is still clear when it does.
        if (scripts is null || !scripts.Entries.TryGetValue(name, out var label))
            throw new NotSupportedException(
                $"battle region cutscene {entry.Cutscene}: region {entry.Region} is triggered and flag " +
                $"{entry.Flag} is not set, so ExecuteBattleRegionCutscene would play it at this round start " +
                $"(battleloop_1.asm:64), and no script \"{name}\" was imported");

        // The cutscene sets its flag before its script runs.
        GameFlags.Set(state, entry.Flag);
        var events = ScriptMachine.Run(scripts, label, state);
        return new RegionCutscenePlayed(entry.Region, entry.Flag, name, events);
    }

    /// <summary>
    /// One region cutscene: the battle it belongs to, the region that
    /// triggers it, the flag it sets and a description of what it plays.
    /// </summary>
    public sealed record Entry(int Battle, int Region, int Flag, string Cutscene);
}
