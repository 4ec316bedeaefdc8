/*
 * Reads four blocks of battle AI data from fixed ROM offsets and bundles them into one
 * AiCommandTables. The blocks are sixteen length-prefixed commandsets reached through a pointer
 * table, an eighteen-byte run of pathfinding modes, a count-prefixed list of swarm battles, and
 * one 32-byte window per swarm battle. The swarm windows are reached through a second pointer
 * table whose position depends on the list's count. A pointer that leads out of range throws
 * InvalidDataException, so no partial tables are built.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleSetups;

/// <summary>The AI commandsets from the pointer table at 57,772, the
/// pathfinding modes at 57,929 and the swarm battles with their enemy counts at 57,947.</summary>
public static class AiCommandTablesImporter
{
    const uint CommandsetPointers = 0xE1AC, PathfindingModes = 0xE249, SwarmBattles = 0xE25B;
    const int CommandsetCount = 16, PathfindingModeCount = 18, SwarmWindowSize = 32;

    public static AiCommandTables Import(RomImage rom)
    {
        var commandsets = ImmutableArray.CreateBuilder<ImmutableArray<byte>>(CommandsetCount);
        for (int set = 0; set < CommandsetCount; set++)
        {
            // Each pointer leads to a length byte followed by that many command bytes, which must
            // end at or before the pathfinding modes; a set at 0xE200 with length 0x40 ends at
            // 0xE241 and passes.
            uint at = rom.U32((uint)(CommandsetPointers + 4 * set));
            int length = rom.U8(at);
            if (at + 1u + length > PathfindingModes)
                throw new InvalidDataException($"AI commandset {set} at {at:X} runs past the pathfinding mode table.");
            commandsets.Add(rom.Slice(at + 1, length).ToArray().ToImmutableArray());
        }

        var modes = rom.Slice(PathfindingModes, PathfindingModeCount).ToArray().ToImmutableArray();

        int count = rom.U8(SwarmBattles);
        var battles = rom.Slice(SwarmBattles + 1, count).ToArray().ToImmutableArray();

        // A pointer table after the list, padded to an even boundary.
        uint pointers = (SwarmBattles + 1u + (uint)count + 1) & ~1u;
        var windows = ImmutableArray.CreateBuilder<ImmutableArray<byte>>(count);
        // The list ends at 0xE25C plus the count, and adding one then clearing bit 0 rounds that
        // up to even: a count of 5 puts the pointers at 0xE262, and a count of 4 at 0xE260.
        for (int swarm = 0; swarm < count; swarm++)
        {
            uint at = rom.U32(pointers + (uint)(swarm * 4));
            if (at + SwarmWindowSize > rom.Length)
                throw new InvalidDataException($"Swarm AI enemy counts {swarm} at {at:X} are outside the ROM.");
            windows.Add(rom.Slice(at, SwarmWindowSize).ToArray().ToImmutableArray());
        }

        // MoveToImmutable needs each builder filled to its exact capacity, which both loops
        // guarantee.
        return new AiCommandTables(commandsets.MoveToImmutable(), modes, battles, windows.MoveToImmutable());
    }
}
