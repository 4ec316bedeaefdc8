/*
 * Pairs a battle number with its area inside a map's graphics, and resolves that area's layout
 * through the map.
 */
using System;
using SF2.Core.Data.Battles;

namespace SF2.Core.Data.Graphics;

public sealed record BattleMapGraphics(
    int Battle,
    BattleMapCoordinates Area,
    MapGraphics Map)
{
    /// <summary>
    /// Copies the battle area's coordinates into a MapArea and passes the caller's flag test
    /// through to the map.
    /// </summary>
    public MapLayout ResolveLayout(Func<int, bool> isFlagSet)
        => Map.ResolveLayout(isFlagSet, new MapArea(Area.X, Area.Y, Area.Width, Area.Height));
}
