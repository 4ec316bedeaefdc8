using System.Collections.Immutable;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// Enabled and Supported are separate flags, so an entry can be listed in either state
/// independently; Note may be null.
/// </summary>
public sealed record MenuEntry(ActionKind Kind, bool Enabled, bool Supported, string? Note);

/// <summary>What a monster does this turn.</summary>
public interface IAiTurnPolicy
{
    /// <summary>
    /// Defaults to false, so a policy that does not override it reports that it does not run for
    /// incapacitated actors.
    /// </summary>
    bool RunsWhenIncapacitated => false;

    TurnAction Decide(BattleState state, int actor, BattleSessionData data, ClassPriorityPolicy classPriority);

    /// <summary>
    /// The default body does nothing, so a policy needs to implement only Decide.
    /// </summary>
    void DecideForIncapacitated(BattleState state, int actor, BattleSessionData data, ClassPriorityPolicy classPriority)
    {
    }
}

/// <summary>Options for a battle session.</summary>
/// <remarks>
/// <para><paramref name="ControlOpponent"/> makes the enemy half requestable instead of automatic.</para>
/// <para><paramref name="EgressMap"/> is the map egress returns to.</para>
/// </remarks>
public sealed record BattleSessionOptions(
    EnemyPolicy Enemies = EnemyPolicy.RefuseUntilAiPorted,
    IAiTurnPolicy? Ai = null,
    ILevelUp? LevelUp = null,
    bool AutoBattle = false,
    bool ControlOpponent = false,
    IReadOnlyList<string>? EnemyNames = null,
    bool PlayBattleStartCutscene = false,
    int? EgressMap = null,
    ClassPriorityPolicy ClassPriority = ClassPriorityPolicy.Refuse);

/// <summary>
/// Adapts Rules.LevelUp.Apply to ILevelUp, using the BattleData given at construction for every
/// call.
/// </summary>
public sealed class RomLevelUp(BattleData data) : ILevelUp
{
    public void LevelUp(BattleState state, int combatant) => Rules.LevelUp.Apply(state, combatant, data);
}

/// <summary>The cells a combatant moves along.</summary>
public sealed record MovePath(int Actor, IReadOnlyList<GridPoint> Cells);

/// <summary>The public face of a battle: the player's and the AI's turns, run by the battle machine.</summary>
public sealed partial class BattleSession
{
}
