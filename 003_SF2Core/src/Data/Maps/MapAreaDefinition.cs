/*
 * Holds eighteen integer settings for one map area as an immutable value: start and end
 * coordinates for the main layer, start coordinates for the second layer's foreground and
 * background, X and Y parallax and autoscroll pairs for each layer, plus LayerType and Music. The
 * constructor and Deconstruct take the values in the same order, so an area built positionally can
 * be taken apart positionally. Being a record, two instances compare equal when all eighteen
 * values match.
 */
namespace SF2.Core.Data.Maps;
public sealed record MapAreaDefinition
{
    /// <summary>
    /// Every property has an init setter, so a with expression can make a copy that differs in any
    /// single value while the original stays unchanged.
    /// </summary>
    public int MainLayerStartX { get; init; }

    public int MainLayerStartY { get; init; }

    public int MainLayerEndX { get; init; }

    public int MainLayerEndY { get; init; }

    public int SecondLayerForegroundStartX { get; init; }

    public int SecondLayerForegroundStartY { get; init; }

    public int SecondLayerBackgroundStartX { get; init; }

    public int SecondLayerBackgroundStartY { get; init; }

    public int MainLayerParallaxX { get; init; }

    public int MainLayerParallaxY { get; init; }

    public int SecondLayerParallaxX { get; init; }

    public int SecondLayerParallaxY { get; init; }

    public int MainLayerAutoscrollX { get; init; }

    public int MainLayerAutoscrollY { get; init; }

    public int SecondLayerAutoscrollX { get; init; }

    public int SecondLayerAutoscrollY { get; init; }

    public int LayerType { get; init; }

    public int Music { get; init; }

    /// <summary>
    /// Stores each argument exactly as given, with no range or ordering checks, so a negative value
    /// or an End coordinate below its Start is kept as is. Parameter names match the property
    /// names, which is why each assignment needs this. to reach the property.
    /// </summary>
    public MapAreaDefinition(int MainLayerStartX, int MainLayerStartY, int MainLayerEndX, int MainLayerEndY, int SecondLayerForegroundStartX, int SecondLayerForegroundStartY, int SecondLayerBackgroundStartX, int SecondLayerBackgroundStartY, int MainLayerParallaxX, int MainLayerParallaxY, int SecondLayerParallaxX, int SecondLayerParallaxY, int MainLayerAutoscrollX, int MainLayerAutoscrollY, int SecondLayerAutoscrollX, int SecondLayerAutoscrollY, int LayerType, int Music)
    {
        this.MainLayerStartX = MainLayerStartX;
        this.MainLayerStartY = MainLayerStartY;
        this.MainLayerEndX = MainLayerEndX;
        this.MainLayerEndY = MainLayerEndY;
        this.SecondLayerForegroundStartX = SecondLayerForegroundStartX;
        this.SecondLayerForegroundStartY = SecondLayerForegroundStartY;
        this.SecondLayerBackgroundStartX = SecondLayerBackgroundStartX;
        this.SecondLayerBackgroundStartY = SecondLayerBackgroundStartY;
        this.MainLayerParallaxX = MainLayerParallaxX;
        this.MainLayerParallaxY = MainLayerParallaxY;
        this.SecondLayerParallaxX = SecondLayerParallaxX;
        this.SecondLayerParallaxY = SecondLayerParallaxY;
        this.MainLayerAutoscrollX = MainLayerAutoscrollX;
        this.MainLayerAutoscrollY = MainLayerAutoscrollY;
        this.SecondLayerAutoscrollX = SecondLayerAutoscrollX;
        this.SecondLayerAutoscrollY = SecondLayerAutoscrollY;
        this.LayerType = LayerType;
        this.Music = Music;
    }

    /// <summary>
    /// Writes the values out in exactly the constructor's order, so a deconstruction must name all
    /// eighteen targets, or use discards for the ones it ignores. Because every value is an int,
    /// reordering this signature without the constructor would still compile and would silently
    /// swap values.
    /// </summary>
    public void Deconstruct(out int MainLayerStartX, out int MainLayerStartY, out int MainLayerEndX, out int MainLayerEndY, out int SecondLayerForegroundStartX, out int SecondLayerForegroundStartY, out int SecondLayerBackgroundStartX, out int SecondLayerBackgroundStartY, out int MainLayerParallaxX, out int MainLayerParallaxY, out int SecondLayerParallaxX, out int SecondLayerParallaxY, out int MainLayerAutoscrollX, out int MainLayerAutoscrollY, out int SecondLayerAutoscrollX, out int SecondLayerAutoscrollY, out int LayerType, out int Music)
    {
        MainLayerStartX = this.MainLayerStartX;
        MainLayerStartY = this.MainLayerStartY;
        MainLayerEndX = this.MainLayerEndX;
        MainLayerEndY = this.MainLayerEndY;
        SecondLayerForegroundStartX = this.SecondLayerForegroundStartX;
        SecondLayerForegroundStartY = this.SecondLayerForegroundStartY;
        SecondLayerBackgroundStartX = this.SecondLayerBackgroundStartX;
        SecondLayerBackgroundStartY = this.SecondLayerBackgroundStartY;
        MainLayerParallaxX = this.MainLayerParallaxX;
        MainLayerParallaxY = this.MainLayerParallaxY;
        SecondLayerParallaxX = this.SecondLayerParallaxX;
        SecondLayerParallaxY = this.SecondLayerParallaxY;
        MainLayerAutoscrollX = this.MainLayerAutoscrollX;
        MainLayerAutoscrollY = this.MainLayerAutoscrollY;
        SecondLayerAutoscrollX = this.SecondLayerAutoscrollX;
        SecondLayerAutoscrollY = this.SecondLayerAutoscrollY;
        LayerType = this.LayerType;
        Music = this.Music;
    }
}
