using SF2.Core.Data.Maps;
using SF2.Host.Field;

namespace SF2.Tests.Host.Field;

/// <summary>The field's scroll camera: where MapView's planes sit for the followed entity.</summary>
public class FieldCameraTests
{
    const int Cell = 384;

    static MapAreaDefinition Area(int endX, int endY, int layerType = 0) =>
        new(0, 0, endX, endY, 1, 1, 2, 2, 256, 256, 128, 64, 0, 0, 0, 0, layerType, 0);

    [Theory]
    // A 40x30 area: the entity's cell sits five cells in and 108 pixels down (1728 units, the
    // plane's 8-row shift included); near an edge the view stops at the area's edge.
    [InlineData(39, 29, 20, 15, 20 * Cell - 1920, 15 * Cell - 1728)]
    [InlineData(39, 29, 1, 1, 0, -128)]
    [InlineData(39, 29, 39, 29, 40 * Cell - 4096, 30 * Cell - 3584 - 128)]
    // An area smaller than the view rests at its start.
    [InlineData(5, 5, 3, 3, 0, -128)]
    public void TheCameraCentresTheEntityInsideTheArea(int endX, int endY, int cellX, int cellY, int planeX, int planeY)
    {
        var camera = new FieldCamera(Area(endX, endY), cellX * Cell, cellY * Cell);

        Assert.Equal((planeX, planeY), (camera.MapPlaneX, camera.MapPlaneY));
    }

    [Fact]
    public void FollowingTakesTheNewPlaceAtOnceOrGlidesAtTheScenesSpeed()
    {
        var snap = new FieldCamera(Area(39, 29), 20 * Cell, 15 * Cell);
        var glide = new FieldCamera(Area(39, 29), 20 * Cell, 15 * Cell) { SpeedOverride = 100 };
        int start = glide.MapPlaneX;

        snap.Update(21 * Cell, 15 * Cell);
        var steps = Enumerable.Range(0, 4).Select(_ => { glide.Update(21 * Cell, 15 * Cell); return glide.MapPlaneX; }).ToList();

        Assert.Equal(start + Cell, snap.MapPlaneX);
        Assert.Equal([start + 100, start + 200, start + 300, start + Cell], steps);
        Assert.False(glide.IsScrolling);
    }

    [Fact]
    public void AScenesScrollGlidesToTheBlockAndStopsTheFollow()
    {
        var camera = new FieldCamera(Area(39, 29), 20 * Cell, 15 * Cell);

        camera.ScrollToBlock(10, 6);
        for (int frame = 0; frame < 400; frame++)
            camera.Update(30 * Cell, 20 * Cell);

        Assert.Equal((10 * Cell, 6 * Cell), (camera.MapPlaneX, camera.MapPlaneY));
    }

    [Fact]
    public void AResumedScrollHeadsForItsCellAtItsSpeed()
    {
        var camera = FieldCamera.AtView(Area(39, 29), 0, 0);
        camera.Follow(-1);

        camera.ResumeScroll(0, 0, 3 * 64 + 5, 48);
        camera.Update(0, 0);

        Assert.Equal((5 * Cell, 3 * Cell), (camera.MapPlaneDestX, camera.MapPlaneDestY));
        Assert.Equal((48, 48), (camera.MapPlaneX, camera.MapPlaneY));
    }

    [Theory]
    // The map on plane B: plane A shows the second layer's foreground (start 1, parallax
    // 128/256 across, 64/256 down); on plane A, plane B shows its background (start 2).
    [InlineData(0, false, 1 * Cell + 2880, 1 * Cell + 4032 / 4)]
    [InlineData(1, true, 2 * Cell + 2880, 2 * Cell + 4032 / 4)]
    public void TheSecondLayerMovesAtTheParallaxRatio(int layerType, bool mapOnA, int layerX, int layerY)
    {
        var camera = FieldCamera.AtView(Area(39, 29, layerType), 5760, 4032);

        var (mapPlane, layerPlane) = mapOnA
            ? ((camera.PlaneAX, camera.PlaneAY), (camera.PlaneBX, camera.PlaneBY))
            : ((camera.PlaneBX, camera.PlaneBY), (camera.PlaneAX, camera.PlaneAY));

        Assert.Equal((5760, 4032), mapPlane);
        Assert.Equal((layerX, layerY), layerPlane);
    }
}
