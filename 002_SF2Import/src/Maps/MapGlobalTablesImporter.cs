/*
 * Reads fixed-address ROM tables of map-wide data into one MapGlobalData: flag-switched map rows,
 * two follower lists and the overworld map list. Each reader walks fixed-size records from its
 * start address until a terminator and throws after 64 rows, so a missing terminator fails instead
 * of reading on.
 */
using System.Collections.Immutable;
using SF2.Core.Data.Maps;

namespace SF2.Import.Maps;

public static class MapGlobalTablesImporter
{
    public const uint FlagSwitchedMaps = 0x0000_7988;
    public const int FlagSwitchedMapSize = 6;
    public const uint OverworldFollowers = 0x0004_4338;
    public const uint Followers = 0x0004_433C;
    public const int FollowerSize = 4;
    public const uint OverworldMaps = 0x0004_428A;

    /// <summary>
    /// Followers is read before OverworldFollowers; swapping these two calls swaps which list lands
    /// in each constructor slot.
    /// </summary>
    public static MapGlobalData Import(RomImage rom) => new(
        ReadFlagSwitchedMaps(rom),
        ReadFollowers(rom, Followers),
        ReadFollowers(rom, OverworldFollowers),
        ReadOverworldMaps(rom));

    public static ImmutableArray<FlagSwitchedMap> ReadFlagSwitchedMaps(RomImage rom)
    {
        var rows = ImmutableArray.CreateBuilder<FlagSwitchedMap>();
        for (var at = FlagSwitchedMaps; rom.U16(at) != 0xFFFF; at += FlagSwitchedMapSize)
        {
            rows.Add(new FlagSwitchedMap(rom.U16(at), rom.U16(at + 2), rom.U16(at + 4)));
            // The count is checked after adding, so a table of exactly 64 rows is accepted and the
            // 65th throws.
            if (rows.Count > 64)
                throw new InvalidDataException(
                    $"The flag-switched map table at ${FlagSwitchedMaps:X} is not terminated.");
        }
        return rows.ToImmutable();
    }

    public static ImmutableArray<FollowerDeclaration> ReadFollowers(RomImage rom, uint address)
    {
        var rows = ImmutableArray.CreateBuilder<FollowerDeclaration>();
        // Rows are four bytes but the terminator test reads only the first two as one word, so
        // $FFFF there ends the list.
        for (var at = address; rom.U16(at) != 0xFFFF; at += FollowerSize)
        {
            rows.Add(new FollowerDeclaration(
                rom.U8(at), rom.U8(at + 1), rom.U8(at + 2), rom.U8(at + 3)));
            if (rows.Count > 64)
                throw new InvalidDataException(
                    $"The follower table at ${address:X} is not terminated.");
        }
        return rows.ToImmutable();
    }

    // One byte a map; the list ends at the first value at or past $80.
    public static ImmutableArray<int> ReadOverworldMaps(RomImage rom)
    {
        var maps = ImmutableArray.CreateBuilder<int>();
        for (var at = OverworldMaps; rom.U8(at) < 0x80; at++)
        {
            maps.Add(rom.U8(at));
            if (maps.Count > 64)
                throw new InvalidDataException(
                    $"The overworld map table at ${OverworldMaps:X} is not terminated.");
        }
        return maps.ToImmutable();
    }
}
