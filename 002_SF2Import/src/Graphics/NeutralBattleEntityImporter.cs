using System.Collections.Immutable;
using SF2.Core.Grass;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the <c>nbs_*</c> tables: per battle, the neutral entities drawn on the battlefield
/// with their cell, facing, map sprite and pose.
/// </summary>
/// <remarks>
/// <para>Core describes these rows as 9 bytes each, five per battle, <c>0xFF</c> marking an
/// empty row (<see cref="NeutralBattleEntity"/>), but the code names neither the tables'
/// address nor which byte of a row holds which field, so <see cref="Import"/> gives a table
/// with no entities instead of reading the ROM.</para>
/// <para>It is not the table that
/// <see cref="SF2.Import.BattleSetups.NeutralBattleEntitiesImporter"/> reads at
/// <c>$448C4</c>: that one is a battle word followed by 8-byte records (cell, facing, a
/// long) and <c>$FFFF</c> terminators, and holds no map sprite or pose.</para>
/// </remarks>
public static class NeutralBattleEntityImporter
{
    /// <summary>
    /// The neutral entities of every battle. No address for the <c>nbs_*</c> tables is in the
    /// code, so no battle has any: the battlefield draws no neutral entities.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static NeutralBattleEntityTable Import(RomImage rom) =>
        new(ImmutableDictionary<int, ImmutableArray<NeutralBattleEntity>>.Empty);
}
