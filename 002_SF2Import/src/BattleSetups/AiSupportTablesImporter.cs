/*
 * Copies the thirteen bytes at HealPriorityMovetypes unchanged into an AiSupportTables, without
 * checking their values.
 */
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleSetups;

/// <summary>The heal priority adjustments at 55,540, thirteen bytes.</summary>
public static class AiSupportTablesImporter
{
    internal const uint HealPriorityMovetypes = 0xD8F4;

    public static AiSupportTables Import(RomImage rom) => new(
        rom.Slice(HealPriorityMovetypes, 13).ToArray().ToImmutableArray());
}
