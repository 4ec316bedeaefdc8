using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Read-only table inputs for the target-selection accessors.
/// </summary>
public sealed record TargetingData(
    BattleData Battle,
    LandEffectTable LandEffects,
    AttackPriorityAdjustments PriorityAdjustments,
    SpellElementWindow SpellElements);
