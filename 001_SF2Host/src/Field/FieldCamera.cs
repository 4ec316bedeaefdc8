using System;
using SF2.Core.Data.Maps;

namespace SF2.Host.Field;

/// <summary>
/// The field's scroll camera: where the map's plane and the area's second layer sit, in
/// sixteenths of a pixel, a cell being 384 units. The camera keeps the followed entity in the
/// middle of the view, inside the area's main layer, and glides to a destination a scene gives it
/// at a per-frame speed.
/// </summary>
public sealed class FieldCamera
{
    /// <summary>A cell is 24 pixels, 384 units.</summary>
    private const int Cell = 384;

    /// <summary>The view in units: 256 by 224 pixels.</summary>
    private const int ViewWidth = 256 << 4, ViewHeight = 224 << 4;

    /// <summary>
    /// The view shows the picture from 8 rows below the plane's own row (MapView's compose), so
    /// the area's top edge sits 8 pixels above the plane's origin.
    /// </summary>
    private const int RowShift = 8 << 4;

    /// <summary>
    /// Where the followed entity's cell stands in the view: five cells in from the left, which is
    /// the middle of the 248 pixels beside the field's black left column, and halfway down.
    /// </summary>
    private const int CentreX = 5 * Cell, CentreY = (((224 - 24) / 2) << 4) + RowShift;

    /// <summary>The glide's step, in units a frame, while no scene names its own.</summary>
    private const int DefaultSpeed = 24;

    /// <summary>Parallax words count 256 as one to one.</summary>
    private const int ParallaxOne = 256;

    private readonly MapAreaDefinition _area;
    private int _glideSpeed = DefaultSpeed;

    /// <summary>A camera centred on the entity at (<paramref name="x"/>, <paramref name="y"/>), in units, following slot 0.</summary>
    public FieldCamera(MapAreaDefinition area, int x, int y) : this(area)
    {
        (MapPlaneX, MapPlaneY) = Centred(x, y);
        (MapPlaneDestX, MapPlaneDestY) = (MapPlaneX, MapPlaneY);
    }

    private FieldCamera(MapAreaDefinition area)
    {
        _area = area ?? throw new ArgumentNullException(nameof(area));
    }

    /// <summary>A camera whose map plane already stands at (<paramref name="x"/>, <paramref name="y"/>) units, with nothing left to glide.</summary>
    public static FieldCamera AtView(MapAreaDefinition area, int x, int y) =>
        new(area) { MapPlaneX = x, MapPlaneY = y, MapPlaneDestX = x, MapPlaneDestY = y };

    /// <summary>The map's plane: its view origin now and the origin it glides to.</summary>
    public int MapPlaneX { get; private set; }
    public int MapPlaneY { get; private set; }
    public int MapPlaneDestX { get; private set; }
    public int MapPlaneDestY { get; private set; }

    /// <summary>
    /// The map lies on plane A when the area's layer type is nonzero, on plane B otherwise; the
    /// other plane shows the area's second layer.
    /// </summary>
    public bool MapOnA => _area.LayerType != 0;

    /// <summary>Plane A's origin: the map's plane, or the second layer's foreground.</summary>
    public int PlaneAX => MapOnA ? MapPlaneX : SecondLayer(MapPlaneX, _area.MainLayerStartX, _area.SecondLayerForegroundStartX, _area.MainLayerParallaxX, _area.SecondLayerParallaxX);
    public int PlaneAY => MapOnA ? MapPlaneY : SecondLayer(MapPlaneY, _area.MainLayerStartY, _area.SecondLayerForegroundStartY, _area.MainLayerParallaxY, _area.SecondLayerParallaxY);

    /// <summary>Plane B's origin: the map's plane, or the second layer's background.</summary>
    public int PlaneBX => !MapOnA ? MapPlaneX : SecondLayer(MapPlaneX, _area.MainLayerStartX, _area.SecondLayerBackgroundStartX, _area.MainLayerParallaxX, _area.SecondLayerParallaxX);
    public int PlaneBY => !MapOnA ? MapPlaneY : SecondLayer(MapPlaneY, _area.MainLayerStartY, _area.SecondLayerBackgroundStartY, _area.MainLayerParallaxY, _area.SecondLayerParallaxY);

    /// <summary>The slot the camera follows; -1 follows no one and leaves the camera where a scene put it.</summary>
    public int FollowSlot { get; private set; }

    /// <summary>A scene's glide step, in units a frame; zero leaves the camera's own.</summary>
    public int SpeedOverride { get; set; }

    /// <summary>The step the last update moved at.</summary>
    public int Speed { get; private set; } = DefaultSpeed;

    /// <summary>The map plane has not reached its destination yet.</summary>
    public bool IsScrolling => MapPlaneX != MapPlaneDestX || MapPlaneY != MapPlaneDestY;

    /// <summary>Follows a slot from the next update on; -1 stops following.</summary>
    public void Follow(int slot) => FollowSlot = slot;

    /// <summary>A scene's scroll: the view's origin glides to the block, and the follow stops.</summary>
    public void ScrollToBlock(int blockX, int blockY)
    {
        FollowSlot = -1;
        (MapPlaneDestX, MapPlaneDestY) = (blockX * Cell, blockY * Cell);
    }

    /// <summary>
    /// Resumes a saved glide: the map plane stands at (<paramref name="mapX"/>, <paramref name="mapY"/>)
    /// units and heads for the cell <paramref name="dest"/> (row times 64 plus column) at
    /// <paramref name="speed"/> units a frame.
    /// </summary>
    public void ResumeScroll(int mapX, int mapY, int dest, int speed)
    {
        (MapPlaneX, MapPlaneY) = (mapX, mapY);
        (MapPlaneDestX, MapPlaneDestY) = (dest % 64 * Cell, dest / 64 * Cell);
        _glideSpeed = speed;
    }

    /// <summary>
    /// One frame: a camera at rest that follows someone takes the followed position, at once when
    /// no scene names a speed, else as a glide at that speed; then the map plane steps toward its
    /// destination.
    /// </summary>
    public void Update(int targetX, int targetY)
    {
        if (FollowSlot >= 0 && !IsScrolling)
        {
            (int x, int y) = Centred(targetX, targetY);
            (MapPlaneDestX, MapPlaneDestY) = (x, y);
            if (SpeedOverride == 0)
            {
                (MapPlaneX, MapPlaneY) = (x, y);
            }
        }
        Speed = SpeedOverride != 0 ? SpeedOverride : _glideSpeed;
        MapPlaneX = Approach(MapPlaneX, MapPlaneDestX, Speed);
        MapPlaneY = Approach(MapPlaneY, MapPlaneDestY, Speed);
    }

    /// <summary>
    /// The map plane's origin that puts the entity's cell in the middle of the view, kept so the
    /// view stays inside the area's main layer; an area smaller than the view rests at its start.
    /// </summary>
    private (int X, int Y) Centred(int x, int y)
    {
        int left = _area.MainLayerStartX * Cell, top = _area.MainLayerStartY * Cell - RowShift;
        int right = (_area.MainLayerEndX + 1) * Cell - ViewWidth;
        int bottom = (_area.MainLayerEndY + 1) * Cell - ViewHeight - RowShift;
        return (Math.Max(left, Math.Min(x - CentreX, right)), Math.Max(top, Math.Min(y - CentreY, bottom)));
    }

    /// <summary>
    /// The second layer's origin: its start, moved by the map plane's distance from the main
    /// layer's start at the ratio of the two layers' parallax words.
    /// </summary>
    private static int SecondLayer(int mapPlane, int mainStart, int secondStart, int mainParallax, int secondParallax)
    {
        long moved = mapPlane - mainStart * Cell;
        long scaled = moved * secondParallax / (mainParallax != 0 ? mainParallax : ParallaxOne);
        return secondStart * Cell + (int)scaled;
    }

    /// <summary>Steps toward the destination without passing it.</summary>
    private static int Approach(int at, int dest, int speed) =>
        at < dest ? Math.Min(at + speed, dest) : Math.Max(at - speed, dest);
}
