/*
 * Builds the AI turn data by importing each table from the ROM and nesting them: targeting data
 * and action-target data feed the attack data, which joins the command and support tables.
 */
using SF2.Core.Battle.Rules;
using SF2.Import.BattleSetups;
using SF2.Import.BattleTables;

namespace SF2.Import;

public static class AiTurnDataImporter
{
    public static AiTurnData Import(RomImage rom)
    {
        TargetingData targeting = new(
            BattleDataImporter.Import(rom),
            LandEffectImporter.Import(rom),
            AttackPriorityAdjustmentsImporter.Import(rom),
            SpellElementWindowImporter.Import(rom));
        ActionTargetsData targets = new(ItemTableImporter.Import(rom),
            SpellTableImporter.Import(rom), LaserFacingImporter.Import(rom));
        // The movement tables sit between targeting and action targets, matching the AiAttackData
        // constructor order.
        AiAttackData attacks = new(targeting, AiMovementTablesImporter.Import(rom), targets);
        return new AiTurnData(attacks,
            AiCommandTablesImporter.Import(rom), AiSupportTablesImporter.Import(rom));
    }
}
