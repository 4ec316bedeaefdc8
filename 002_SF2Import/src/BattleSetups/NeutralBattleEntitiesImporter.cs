/*
 * Parses the neutral battle entity table into one flat list. Each group is a 16-bit battle index
 * below BattleCount, followed by 8-byte entity records and a $FFFF word, and a $FFFF where a
 * battle index is due ends the table. Each record must have x and y below 64, a facing below 4 and
 * a long at +4 smaller than the ROM length. The output keeps only battle, x and y, and repeats the
 * battle index for every entity of its group. Every read is bounded by TableEnd and the list is
 * capped at MaxEntries, so bad data throws InvalidDataException rather than running on.
 */
namespace SF2.Import.BattleSetups;

using System.Collections.Immutable;
using System.IO;
using SF2.Core.Battle.Setup;

/// <summary>Reads the neutral battle entity table at <c>$448C4</c></summary>
/// <remarks>
/// A table of battle indices each followed by eight byte records and a <c>$FFFF</c>, the table
/// itself ended with <c>$FFFF</c>. Only the position of each record is kept.
/// </remarks>
public static class NeutralBattleEntitiesImporter
{
    private const uint Table = 0x448C4;

    /// <summary>
    /// This bound is exclusive: the checks test the address plus the read size against it, so a
    /// read that ends exactly at $4497A is still allowed.
    /// </summary>
    private const uint TableEnd = 0x4497A;

    private const int BattleSize = 2;

    private const int EntitySize = 8;

    /// <summary>
    /// Counts the entities of all battles together, not each battle separately.
    /// </summary>
    private const int MaxEntries = 256;

    private const int Terminator = 0xFFFF;

    private const int FacingCount = 4;

    private const int MapTileSize = 64;

    /// <summary>
    /// Imports the neutral entities of every battle in the table.
    /// </summary>
    public static ImmutableArray<NeutralBattleEntity> Import(RomImage rom)
    {
        var builder = ImmutableArray.CreateBuilder<NeutralBattleEntity>();
        uint a = Table;
        while (true)
        {
            if (a + BattleSize > TableEnd)
            {
                throw new InvalidDataException(
                    $"Neutral battle entity table ran past {TableEnd:X} without its terminator.");
            }

            int battle = rom.U16(a);
            a += BattleSize;
            if (battle == Terminator)
            {
                break;
            }

            // BattleCount is 45, so indices 0-44 pass and 45 throws.
            if (battle >= BattleTableLocations.BattleCount)
            {
                throw new InvalidDataException(
                    $"Neutral battle entity entry {builder.Count}: battle {battle} is not a battle index.");
            }

            while (true)
            {
                if (a + BattleSize > TableEnd)
                {
                    throw new InvalidDataException($"Neutral battle entities of battle {battle} ran past the table.");
                }

                if (builder.Count == MaxEntries)
                {
                    throw new InvalidDataException("Neutral battle entity table has no terminator.");
                }

                // A battle index followed at once by $FFFF is a group with no entities and adds
                // nothing to the list.
                if (rom.U16(a) == Terminator)
                {
                    a += BattleSize;
                    break;
                }

                if (a + EntitySize > TableEnd)
                {
                    throw new InvalidDataException($"Neutral battle entities of battle {battle} ran past the table.");
                }

                int x = rom.U8(a);
                int y = rom.U8(a + 1);
                int facing = rom.U8(a + 2);
                if (x >= MapTileSize || y >= MapTileSize)
                {
                    throw new InvalidDataException(
                        $"Neutral battle entity {builder.Count}: position {x},{y} is off the battlefield.");
                }

                if (facing >= FacingCount)
                {
                    throw new InvalidDataException(
                        $"Neutral battle entity {builder.Count}: facing {facing}, expected 0-3.");
                }

                // Bytes +4 to +7 are read as one long and only compared with the ROM length; they
                // are not kept.
                if (rom.U32(a + 4) >= (uint)rom.Length)
                {
                    throw new InvalidDataException(
                        $"Neutral battle entity {builder.Count}: actscript {rom.U32(a + 4):X} is outside the ROM.");
                }

                builder.Add(new NeutralBattleEntity(battle, x, y));
                a += EntitySize;
            }
        }

        return builder.ToImmutable();
    }
}
