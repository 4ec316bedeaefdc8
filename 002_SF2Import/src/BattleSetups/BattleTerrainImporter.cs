/*
 * Decompresses each of the forty-five battle terrain maps through the pointer table at 0x1AD104
 * and keeps the decoded bytes as they are.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleSetups;

public static class BattleTerrainImporter
{
    public static ImmutableArray<BattleTerrain> Import(RomImage rom)
    {
        var maps = ImmutableArray.CreateBuilder<BattleTerrain>(45);
        for (int battle = 0; battle < 45; battle++)
        {
            uint pointer = rom.U32((uint)(0x1AD104 + battle * 4));
            byte[] bytes = BattleTerrainDecoder.Decode(rom, pointer, out _);
            // Every map must decode to exactly 2304 bytes; a stream of any other length is
            // rejected rather than padded or cut.
            if (bytes.Length != 2304)
                throw new InvalidDataException($"Battle {battle} terrain at {pointer:X} decodes to {bytes.Length} bytes, expected 2304.");
            maps.Add(new BattleTerrain(battle, bytes.ToImmutableArray()));
        }

        return maps.MoveToImmutable();
    }
}
