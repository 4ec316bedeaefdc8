/*
 * Walks the drop table four bytes at a time from EnemyItemDrops until a word of $FFFF begins an
 * entry, and turns each entry into an EnemyItemDrop. Bytes 0, 2 and 3 pass through unchanged,
 * while byte 1 must lie in $80-$9F and is stored rebased to 0-31. A table that starts with $FFFF
 * gives an empty array.
 */
namespace SF2.Import.BattleSetups;

using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Battles;

/// <summary>Reads the drop table at <c>$BE52</c></summary>
/// <remarks>
/// The entity byte minus <c>$80</c> is the enemy's index.
/// </remarks>
public static class EnemyItemDropImporter
{
    private const int MaxEntries = 256;

    /// <summary>Imports every drop up to the <c>$FFFF</c> terminator</summary>
    public static ImmutableArray<EnemyItemDrop> Import(RomImage rom)
    {
        var builder = ImmutableArray.CreateBuilder<EnemyItemDrop>();
        uint a = BattleTableLocations.EnemyItemDrops;
        while (rom.U16(a) != 0xFFFF)
        {
            // Caps the walk at 256 entries, so a table with no terminator throws instead of
            // reading on through the ROM.
            if (builder.Count == MaxEntries)
            {
                throw new InvalidDataException("Enemy item drop table has no terminator.");
            }

            int entity = rom.U8(a + 1);
            if (entity < 0x80 || entity > 0x9F)
            {
                throw new InvalidDataException(
                    $"Enemy item drop entry {builder.Count}: entity byte {entity}, expected 128-159.");
            }

            builder.Add(new EnemyItemDrop(
                rom.U8(a),
                entity - 0x80,
                rom.U8(a + 2),
                rom.U8(a + 3)));
            a += BattleTableLocations.EnemyItemDropSize;
        }

        return builder.ToImmutable();
    }
}
