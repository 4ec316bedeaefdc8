using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data;

namespace SF2.Import.BattleTables;

/// <summary>The laser redirection tables (1,755,576, 68 bytes end to end).</summary>
public static class LaserFacingImporter
{
    public const uint Address = 0x1AC9B8;
    public const uint End = 0x1AC9FC;

    public static LaserFacingData Import(RomImage rom)
    {
        BattleTableLayout.Verify(rom);
        // This one count byte sizes both the facing bytes and the pointer list that follows them.
        int tableCount = rom.U8(Address);
        var facing = new int[tableCount];
        for (int i = 0; i < tableCount; i++)
            facing[i] = rom.U8((uint)(Address + 1 + i));

        // The pointers to the tables follow the facing bytes; the last table ends
        // at the end of the laser data.
        uint at = Address + 1 + (uint)tableCount;
        var tables = ImmutableArray.CreateBuilder<ImmutableArray<byte>>(tableCount);
        for (int t = 0; t < tableCount; t++)
        {
            uint begin = rom.U32(at + (uint)(4 * t));
            // A table ends where the next one begins, so the pointers must rise; the last table
            // runs to End.
            uint finish = t + 1 < tableCount ? rom.U32(at + (uint)(4 * (t + 1))) : End;
            // A table must start after the pointer list, hold at least one byte and end by End;
            // anything else fails the import.
            if (begin < at + 4u * (uint)tableCount || finish <= begin || finish > End)
                throw new InvalidDataException($"Laser facing table {t} spans 0x{begin:X}..0x{finish:X}, outside the laser data.");
            tables.Add(rom.Slice(begin, (int)(finish - begin)).ToArray().ToImmutableArray());
        }

        return new LaserFacingData(facing.ToImmutableArray(), tables.MoveToImmutable());
    }
}
