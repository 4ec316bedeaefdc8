using SF2.Core.Battle.Loop;

namespace SF2.Core.Game;

/// <summary>
/// Where a marathon run has got to: the campaign it came from, the battle that is
/// next, and the battles won, skipped and joined.
/// 
/// It is optional game state — <see cref="GameState.Marathon"/> is null for a
/// plain game.  <see cref="NextBattle"/> is the resume point: a run that has
/// played every battle has none left, and the lists stay readable afterwards.
/// </summary>
public sealed class MarathonProgress
{
    /// <summary>The campaign's id — the schedule's Id, not the schedule itself.</summary>
    public string Schedule { get; set; } = "";

    /// <summary>
    /// The battle the player fights next, or null when the run is over.  A skip is
    /// followed here, so the camp never offers the battle it just passed.
    /// </summary>
    public int? NextBattle { get; set; }

    /// <summary>
    /// Won and Skipped are appended to in the order things happened and are never deduplicated.
    /// Joined holds each ally at most once, in first-join order.
    /// </summary>
    public int[] Won { get; set; } = [];
    public int[] Skipped { get; set; } = [];
    public int[] Joined { get; set; } = [];

    /// <summary>Consecutive defeats at the current battle.</summary>
    public int Retries { get; set; }

    /// <summary>
    /// The outcome of the last battle that ended. It is null before the first battle, and a skip
    /// leaves it as it was.
    /// </summary>
    public BattleOutcome? LastOutcome { get; set; }
}
