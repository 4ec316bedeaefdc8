using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>The parsed inputs of enemy spawning (SF2DISASM <c>code/init/spawnenemies.asm</c>).</summary>
/// <remarks>
/// The enemies formation table, the enemy definitions, the items table and the list of random battles. A spawn that
/// would read a key unsupplied here is a named <see cref="NotSupportedException"/>, never zero coercion.
/// </remarks>
public sealed record EnemySpawnData(
    ImmutableArray<BattleSetup> Setups,
    ImmutableArray<EnemyDefinition> Enemies,
    ImmutableArray<ItemDefinition> Items,
    // The battles that are random battles: once completed, their enemies would be upgraded.
    ImmutableArray<int> RandomBattles);
