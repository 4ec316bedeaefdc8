namespace SF2.Host.Field;

public sealed partial class MapView
{
    /// <summary>Blink animation: the counter's start value and the threshold it is compared against.</summary>
    private const int BlinkCounterStart = 2, BlinkThreshold = 1;

    /// <summary>Sprite orientation values: the mask, left, flipped and right.</summary>
    private const int OrientationMask = 3, OrientationLeft = 1, OrientationFlipped = 2, OrientationRight = 3;

    /// <summary>
    /// Without Presentation, an entity shows at its cell times 384, in camera units, with its own
    /// facing.
    /// </summary>
    public (int X, int Y, int Facing) PresentationOf(int slot)
        => Presentation?.Invoke(slot)
           ?? (_field.Entities[slot].X * 384, _field.Entities[slot].Y * 384, _field.Entities[slot].Facing);
}
