using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Shipped read-only tables the AI needs beyond what <see cref="BattleState"/> already carries.
/// </summary>
public sealed record AiAttackData(
    TargetingData Targeting,
    AiMovementTables Movement,
    ActionTargetsData ActionTargets);
