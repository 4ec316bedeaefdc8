using System;
using SF2.Core.Data.Battles;
using SF2.Core.Data.Graphics;
using SF2.Import.BattleSetups;

namespace SF2.Import.Graphics;

/// <summary>
/// Every battle's <see cref="BattleMapGraphics"/>, from the ROM's own tables.
/// </summary>
public static class BattleMapGraphicsImporter
{
    /// <summary>Imports one battle, and through it the graphics of the map it fights on.</summary>
    public static BattleMapGraphics Import(RomImage rom, int battle)
    {
        // The whole coordinate table is read on every call, and the bound comes from its length
        // instead of a fixed count.
        var coordinates = BattleMapCoordinatesImporter.Import(rom);
        if ((uint)battle >= (uint)coordinates.Length)
            throw new ArgumentOutOfRangeException(nameof(battle), $"Battle {battle} is outside table_BattleMapCoordinates (0-{coordinates.Length - 1}).");
        BattleMapCoordinates coordinate = coordinates[battle];
        // MapHeader.Read range-checks coordinate.Map, so a battle naming an unknown map throws
        // there.
        return new(battle, coordinate, MapGraphicsImporter.Import(rom, coordinate.Map));
    }
}
