using System.Collections.Immutable;
using SF2.Core.Data;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Shipped read only tables for <see cref="ActionTargets"/>.
/// </summary>
public sealed record ActionTargetsData(
    ImmutableArray<ItemDefinition> Items,
    SpellData Spells,
    LaserFacingData Lasers);
