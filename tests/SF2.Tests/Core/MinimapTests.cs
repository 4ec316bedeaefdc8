using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;

namespace SF2.Tests.Core;

/// <summary>The battle's minimap, built from a blank map.</summary>
public class MinimapTests
{
    [Fact]
    public void AnAreaWiderThanTallIsCutByItsWidthToFitTheMinimapsTiles()
    {
        var map = new MapGraphics(0, new Palette([.. Enumerable.Repeat(new MdColor(0), Palette.ColorCount)]),
            [.. Enumerable.Repeat(new TileSet([.. new byte[MapGraphics.TilesPerSlot * TileSet.PixelsPerTile]]), MapGraphics.TilesetSlots)],
            new MapBlockSet([.. Enumerable.Repeat(new MapTile(MapGraphics.FirstTileIndex, false, false, false, 0), MapBlockSet.TilesPerBlock)]),
            new MapLayout([.. Enumerable.Repeat(new MapLayoutCell(0, 0), MapLayout.CellCount)]), [], []);

        // 48 by 40 blocks exceed 0x600: the height is cut to 0x600 / 48 - 1 = 31, rounded down to 28.
        Minimap minimap = Minimap.Build(map, map.BaseLayout, 48, 40, new TileSet([.. new byte[256 * TileSet.PixelsPerTile]]));

        Assert.Equal((47, 28), (minimap.SideX, minimap.SideY));
    }
}
