namespace SF2.Core.Data.Graphics;

/// <summary>
/// One 48x48 artist portrait used for the special pages.
/// </summary>
public sealed record SpecialSprite(
    int Index,
    Palette Palette,
    IndexedImage FirstFrame,
    IndexedImage SecondFrame)
{
    /// <summary>
    /// Both frames share the one Palette. Counter 16 and above shows FirstFrame, and 15 and below
    /// shows SecondFrame.
    /// </summary>
    public const int Size = 48;
    public const int OffsetX = -12;
    public const int OffsetY = -20;

    /// <summary>
    /// Frame shown for the given animation counter: the first frame while the
    /// counter is above 15, the second frame otherwise.
    /// </summary>
    public IndexedImage Frame(int animationCounter) => animationCounter > 15 ? FirstFrame : SecondFrame;
}
