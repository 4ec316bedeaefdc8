/*
 * Takes one 64-byte slice of the ROM for each of the 256 possible upper byte values, offset from
 * 0xC24E.
 */
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleTables;

/// <summary>The 64-byte windows on the spell element table (<c>0xC24E</c>), one per
/// signed upper byte.</summary>
public static class SpellElementWindowImporter
{
    public static SpellElementWindow Import(RomImage rom)
    {
        var windows = ImmutableArray.CreateBuilder<ImmutableArray<byte>>(256);
        for (int upper = 0; upper < 0x100; upper++)
        {
            // The upper byte is read as signed and scaled by 256: 0x01 gives 0xC34E, 0xFF gives
            // 0xC14E, and 0x80 gives 0x424E.
            long at = 0xC24E + (sbyte)(byte)upper * 0x100L;
            if (at < 0 || at + 64 > rom.Length)
                throw new InvalidDataException($"The spell element slice for upper byte ${upper:X2} is at {at}, outside the ROM.");
            windows.Add(rom.Slice((uint)at, 64).ToArray().ToImmutableArray());
        }

        return new SpellElementWindow(windows.MoveToImmutable());
    }
}
