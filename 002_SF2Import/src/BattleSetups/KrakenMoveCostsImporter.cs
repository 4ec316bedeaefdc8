/*
 * Copies the sixteen bytes at KrakenMoveCostTable into a KrakenMoveCosts in ROM order and without
 * checks, so element i is the byte at the table address plus i.
 */
namespace SF2.Import.BattleSetups;

using System.Collections.Immutable;
using SF2.Core.Data.Battles;

/// <summary>Reads the sixteen bytes at <c>$F9B4</c></summary>
public static class KrakenMoveCostsImporter
{
    public static KrakenMoveCosts Import(RomImage rom)
    {
        var builder = ImmutableArray.CreateBuilder<byte>(16);
        for (int i = 0; i < 16; i++)
        {
            builder.Add(rom.U8(BattleTableLocations.KrakenMoveCostTable + (uint)i));
        }

        return new KrakenMoveCosts(builder.MoveToImmutable());
    }
}
