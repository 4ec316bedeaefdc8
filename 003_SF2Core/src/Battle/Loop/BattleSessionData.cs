using System.Collections.Immutable;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Script;

namespace SF2.Core.Battle.Loop;

/// <summary>One battle's definitions (LoadBattleSetup == SetBattleNumber, battleeffect.asm:1344):
/// its enemy roster and terrain tables, the item-drop list, the halved-exp list (197-227),
/// and the per-battle enemy definitions (452-676) + random-set table (142-185) for a harness
/// whose enemy spawns are <c>battle N [seed]</c> (data/GenerateLocalEnemies).</summary>
/// <param name="RegionScripts">The second region-script set (ram $d703, pass 2), for the
/// enemy autonomy path <see cref="BattleFlow.PlayTurnAuto"/>.</param>
/// <param name="DefeatedScripts">The shared defeated-script set (ram $a978; see <see cref="NeutralBattleEntity"/>).</param>
/// <param name="BattleStartScripts">The battle-start script set (rom 124:7000, ram $ad37): the
/// character-defeated dialogue fired once by the enemy turn's step 1 on a capital battle
/// (official.asm:4002-4009).</param>
public sealed record BattleSessionData(
    PhysicalAttackTables Physical,
    BattleData Battle,
    ImmutableArray<BattleSetup> Setups,
    ImmutableArray<EnemyItemDrop> EnemyItemDrops,
    ImmutableArray<int> HalvedExpBattles,
    ImmutableArray<EnemyDefinition> EnemyDefinitions = default,
    ImmutableArray<int> RandomBattles = default,
    LaserFacingData? Lasers = null,
    ScriptSet? RegionScripts = null,
    ScriptSet? DefeatedScripts = null,
    ScriptSet? BattleStartScripts = null,
    BattleExitData? Exits = null,
    ImmutableArray<NeutralBattleEntity> NeutralEntities = default,
    ImmutableArray<BattleTerrain> Terrains = default,
    ImmutableArray<BattleMapCoordinates> MapCoordinates = default)
{
    /// <summary>The seeded-spawn tables, when both halves were supplied.</summary>
    public EnemySpawnData? Spawns => EnemyDefinitions.IsDefault || RandomBattles.IsDefault
        ? null : new EnemySpawnData(Setups, EnemyDefinitions, Items, RandomBattles);

    /// <summary>The item table the drops reference.</summary>
    public ImmutableArray<ItemDefinition> Items => Physical.Items;

    /// <summary>The land-effect rows the attack's terrain/range bonus reads.</summary>
    public LandEffectTable LandEffects => Physical.LandEffects;
}
