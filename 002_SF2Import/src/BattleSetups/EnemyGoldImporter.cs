/*
 * Copies Count consecutive 16-bit values starting at Table into an array in ROM order, so entry i
 * comes from Table + 2i; no value is checked.
 */
namespace SF2.Import.BattleSetups;

using System.Collections.Immutable;
using SF2.Core.Data.Battles;

/// <summary>Reads the 172 gold values at <c>$BECC</c></summary>
public static class EnemyGoldImporter
{
    public const uint Table = 0xBECC;

    public const int Count = 172;

    /// <summary>Imports all 172</summary>
    public static ImmutableArray<ushort> Import(RomImage rom)
    {
        var builder = ImmutableArray.CreateBuilder<ushort>(Count);
        for (int i = 0; i < Count; i++)
        {
            builder.Add(rom.U16(Table + (uint)(2 * i)));
        }

        return builder.MoveToImmutable();
    }
}
