namespace SF2.Import.BattleTables;

using SF2.Core.Data;

/// <summary>
/// Facade for the four battle data tables (items, spells, classes, allies).
/// </summary>
/// <remarks>
/// The member importers are self-verifying, so callers may invoke them individually.
/// </remarks>
public static class BattleDataImporter
{
	/// <summary>
	/// Every member importer runs BattleTableLayout.Verify itself, so Verify runs several times
	/// here.
	/// </summary>
	public static BattleData Import(RomImage rom) => new(
		ItemTableImporter.Import(rom),
		SpellTableImporter.Import(rom),
		ClassTableImporter.Import(rom),
		AllyTableImporter.ImportGrowthCurves(rom),
		AllyTableImporter.ImportAllies(rom));
}
