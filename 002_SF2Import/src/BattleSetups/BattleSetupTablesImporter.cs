/*
 * Runs six importers on the same ROM and passes their results to the BattleSetupTables constructor
 * in its argument order.
 */
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleSetups;

public static class BattleSetupTablesImporter
{
    public static BattleSetupTables Import(RomImage rom) => new(EnemyDefinitionImporter.Import(rom),
        BattleSpritesetImporter.Import(rom), BattleTerrainImporter.Import(rom),
        BattleMapCoordinatesImporter.Import(rom), EnemyItemDropImporter.Import(rom),
        LandEffectImporter.Import(rom));
}
