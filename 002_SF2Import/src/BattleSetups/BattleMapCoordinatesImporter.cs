using System.Collections.Immutable;
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleSetups;

/// <summary>The map coordinates of each battle (31,286, seven bytes per battle);
/// 0xFF in the last two bytes marks an absent value.</summary>
public static class BattleMapCoordinatesImporter
{
    public static ImmutableArray<BattleMapCoordinates> Import(RomImage rom)
    {
        var coordinates = ImmutableArray.CreateBuilder<BattleMapCoordinates>(45);
        for (int battle = 0; battle < 45; battle++)
        {
            // Battle 2 starts at 0x7A36 + 14 = 0x7A44.
            uint at = (uint)(0x7A36 + battle * 7);
            // Only bytes 5 and 6 become null on 0xFF; bytes 0 to 4 keep 0xFF as an ordinary value.
            coordinates.Add(new BattleMapCoordinates(battle, rom.U8(at), rom.U8(at + 1), rom.U8(at + 2),
                rom.U8(at + 3), rom.U8(at + 4),
                rom.U8(at + 5) == 0xFF ? null : rom.U8(at + 5),
                rom.U8(at + 6) == 0xFF ? null : rom.U8(at + 6)));
        }

        return coordinates.MoveToImmutable();
    }
}
