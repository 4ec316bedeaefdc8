using SF2.Core.Data.Graphics;
using SF2.Tests.Host.Screens;

namespace SF2.Tests.Core;

/// <summary>The battle's minimap, built from a blank map.</summary>
public class MinimapTests
{
    [Fact]
    public void AnAreaWiderThanTallIsCutByItsWidthToFitTheMinimapsTiles()
    {
        MapGraphics map = BlankContent.Graphics(0);

        // 48 by 40 blocks exceed 0x600: the height is cut to 0x600 / 48 - 1 = 31, rounded down to 28.
        Minimap minimap = Minimap.Build(map, map.BaseLayout, 48, 40, new TileSet([.. new byte[256 * TileSet.PixelsPerTile]]));

        Assert.Equal((47, 28), (minimap.SideX, minimap.SideY));
    }
}
