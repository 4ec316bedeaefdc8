/*
 * Reads a count-prefixed byte list of battle numbers and keeps it in ROM order.
 */
using System.Collections.Immutable;
using System.IO;

namespace SF2.Import.BattleTables;

/// <summary>The battle list the random encounter generator draws from (1,797,552).</summary>
public static class RandomBattlesImporter
{
    public const uint Address = 0x1B6DB0;
    private const int MaxEntries = 45;

    public static ImmutableArray<int> Import(RomImage rom)
    {
        int count = rom.U8(Address);
        // A count of zero gives an empty array.
        if (count > MaxEntries)
            throw new InvalidDataException($"Random battles list claims {count} entries; there are {MaxEntries} battles.");
        var battles = ImmutableArray.CreateBuilder<int>(count);
        for (int i = 0; i < count; i++)
        {
            int battle = rom.U8((uint)(Address + 1 + i));
            // Each entry must be a battle index from 0 to 44. Repeats are accepted and kept, so
            // one battle can appear more than once.
            if (battle >= MaxEntries)
                throw new InvalidDataException($"Random battles list entry {i} is battle {battle}.");
            battles.Add(battle);
        }
        return battles.MoveToImmutable();
    }
}
