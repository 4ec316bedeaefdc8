using System;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Decodes and encodes a map layout word: the block index in bits 0-9, the trigger
/// type in bits 10-13 and the passage in bits 14-15.
/// </summary>
public static class MapCellInfoReader
{
    public const int TriggerMask = 0xF << 10;
    public const int PassageMask = 0b11 << 14;

    /// <summary>
    /// Read and Write round-trip: block 5, trigger 2 and StairsUp make $8805. A passage of 0 reads
    /// as Open.
    /// </summary>
    public static MapCellInfo Read(ushort word) => new(
        Block: word & 0x3FF,
        Passage: (word & PassageMask) switch
        {
            1 << 14 => MapCellPassage.StairsDown,
            2 << 14 => MapCellPassage.StairsUp,
            3 << 14 => MapCellPassage.Blocked,
            _ => MapCellPassage.Open,
        },
        Trigger: (MapCellTrigger)((word & TriggerMask) >> 10));

    public static ushort Write(MapCellInfo cell)
    {
        // The unsigned cast also rejects negative block indices.
        if ((uint)cell.Block > 0x3FF)
        {
            throw new ArgumentOutOfRangeException(
                nameof(cell), cell.Block, "A block index is ten bits.");
        }

        var passageBits = cell.Passage switch
        {
            MapCellPassage.Open => 0,
            MapCellPassage.StairsDown => 1 << 14,
            MapCellPassage.StairsUp => 2 << 14,
            MapCellPassage.Blocked => 3 << 14,
            _ => throw new ArgumentOutOfRangeException(nameof(cell), cell.Passage, "Unknown passage."),
        };
        return (ushort)(passageBits | ((int)cell.Trigger << 10) | cell.Block);
    }
}
