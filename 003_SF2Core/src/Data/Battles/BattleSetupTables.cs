namespace SF2.Core.Data.Battles;

using System.Collections.Immutable;

/// <summary>
/// The battle-screen ROM tables: enemies, setups, terrains, map coordinates, item drops and land effects.
/// </summary>
public sealed record BattleSetupTables(
    ImmutableArray<EnemyDefinition> Enemies,
    ImmutableArray<BattleSetup> Setups,
    ImmutableArray<BattleTerrain> Terrains,
    ImmutableArray<BattleMapCoordinates> MapCoordinates,
    ImmutableArray<EnemyItemDrop> ItemDrops,
    LandEffectTable LandEffects);
