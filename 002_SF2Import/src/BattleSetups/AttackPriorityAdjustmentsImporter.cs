/*
 * Reads sixteen per-movetype adjustment tables of 256 bytes each, reached through the pointer
 * table at 0xD9C2.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleSetups;

public static class AttackPriorityAdjustmentsImporter
{
    const uint PointerTable = 0xD9C2, FileEnd = 0xDA82;

    public static AttackPriorityAdjustments Import(RomImage rom)
    {
        var tables = ImmutableArray.CreateBuilder<ImmutableArray<byte>>(16);
        for (int movetype = 0; movetype < 16; movetype++)
        {
            uint at = rom.U32((uint)(PointerTable + 4 * movetype));
            // Only the start address is range-checked against 0xDA02 to FileEnd; the slice read
            // after it is always 256 bytes long.
            if (at < 0xDA02 || at >= FileEnd)
                throw new InvalidDataException($"Movetype {movetype} points to 0x{at:X}, outside the adjustment tables.");
            tables.Add(rom.Slice(at, 256).ToArray().ToImmutableArray());
        }

        return new AttackPriorityAdjustments(tables.MoveToImmutable());
    }
}
