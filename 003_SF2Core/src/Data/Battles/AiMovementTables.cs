/*
 * Immutable record grouping land-effect and move-cost tables, battle setups and several jagged
 * per-entry arrays; unlike AttackPriorityAdjustments, it enforces no sizes.
 */
using System.Collections.Immutable;
namespace SF2.Core.Data.Battles;

public sealed record AiMovementTables(
    LandEffectTable LandEffects,
    KrakenMoveCosts KrakenMoveCosts,
    ImmutableArray<BattleSetup> Setups,
    ImmutableArray<ImmutableArray<AiPoint>> AiPointWindows,
    ImmutableArray<ImmutableArray<byte>> AttackPriorityClasses,
    ImmutableArray<ImmutableArray<StandbyOffset>> StandbyMovements
);
