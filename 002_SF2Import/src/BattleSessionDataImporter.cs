/*
 * Reads every table a battle session needs and bundles it all into one BattleSessionData. Battle
 * data is imported once and then used twice: its items go into the physical attack tables, and the
 * whole of it goes into the session. The three script sets all come from the same cutscene table
 * list. Each set keeps only the entries whose label starts with its own prefix, matched
 * case-sensitively, and decodes them with a fresh ScriptDecoder.
 */
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Script;
using SF2.Import.BattleSetups;
using SF2.Import.BattleTables;
using SF2.Import.Script;

namespace SF2.Import;

/// <summary>One read of the shared battle tables for a session.</summary>
public static class BattleSessionDataImporter
{
    /// <summary>
    /// Each importer reads the ROM on its own. The cutscene entries are therefore listed and
    /// filtered three times, once per script prefix.
    /// </summary>
    public static BattleSessionData Import(RomImage rom)
    {
        // Held in a local so that the items in PhysicalAttackTables come from the same import as
        // the battle data stored in the session.
        Core.Data.BattleData battleData = BattleDataImporter.Import(rom);
        // Only the critical-hit part of the class table and the element part of the spell table
        // are kept here.
        PhysicalAttackTables physical = new(battleData.Items,
            ClassTableImporter.Import(rom).CriticalHits,
            LandEffectImporter.Import(rom),
            SpellTableImporter.Import(rom).Elements,
            EnemyGoldImporter.Import(rom));
        // The arguments are positional. The three script sets share the ScriptSet type, so
        // swapping them would still compile but misfile the scripts.
        return new BattleSessionData(
            physical,
            battleData,
            BattleSpritesetImporter.Import(rom),
            EnemyItemDropImporter.Import(rom),
            HalvedExpBattlesImporter.Import(rom),
            EnemyDefinitionImporter.Import(rom),
            RandomBattlesImporter.Import(rom),
            LaserFacingImporter.Import(rom),
            ImportRegionScripts(rom),                         // RegionActivated
            ImportDefeatedScripts(rom),                       // EnemyDefeated
            ImportBattleStartScripts(rom),                    // BattleStart
            BattleExitDataImporter.Import(rom),
            NeutralBattleEntitiesImporter.Import(rom),
            BattleTerrainImporter.Import(rom),
            BattleMapCoordinatesImporter.Import(rom));
    }

    /// <summary>The BattleStart scripts, imported the same way as the
    /// region scripts.</summary>
    public static ScriptSet ImportBattleStartScripts(RomImage rom) =>
        new ScriptDecoder(rom).Decode(BattleCutsceneTables.Entries(rom)
            .Where(e => e.Label.StartsWith("BattleStart/", StringComparison.Ordinal))).Set;

    /// <summary>The EnemyDefeated scripts, imported like the region scripts.</summary>
    public static ScriptSet ImportDefeatedScripts(RomImage rom) =>
        new ScriptDecoder(rom).Decode(BattleCutsceneTables.Entries(rom)
            .Where(e => e.Label.StartsWith("EnemyDefeated/", StringComparison.Ordinal))).Set;

    /// <summary>
    /// The RegionActivated cutscenes, decoded from the entries listed in
    /// BattleCutsceneTables.
    /// </summary>
    public static ScriptSet ImportRegionScripts(RomImage rom) =>
        new ScriptDecoder(rom).Decode(BattleCutsceneTables.Entries(rom)
            .Where(e => e.Label.StartsWith("RegionActivated/", StringComparison.Ordinal))).Set;
}
