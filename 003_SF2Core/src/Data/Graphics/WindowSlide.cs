namespace SF2.Core.Data.Graphics;

/// <summary>A field window's whole-move sweep: where it glides between its corners
/// across its frames, on whole-number division.</summary>
public static class WindowSlide
{
    /// <summary>A whole-pixel move's frame count.</summary>
    public const int Frames = 4;

    /// <summary>The minimap's frame count.</summary>
    public const int MinimapFrames = 6;

    /// <summary>The whole-pixel position at a frame:
    /// `origin + (destination - origin) * frame / length`, exact at the two ends
    /// (frame 0 the origin, the full length the destination).</summary>
    public static (int X, int Y) Position((int X, int Y) origin, (int X, int Y) destination,
        int length, int frame)
    {
        // A length of 0 or less never divides, because every frame falls into one of the two early
        // returns.
        if (frame <= 0) return origin;          // frame 0 or before is the origin
        if (frame >= length) return destination;    // and the full length the destination
        // The product comes before the division, and C# division truncates toward zero, so a
        // falling move rounds toward the origin. Moving from 32 to 12 over 8 frames gives 32 - 60
        // / 8 = 25 at frame 3.
        return (origin.X + (destination.X - origin.X) * frame / length,
                origin.Y + (destination.Y - origin.Y) * frame / length);
    }

    /// <summary>The positions at every frame from 1 to the whole length.</summary>
    public static IReadOnlyList<(int X, int Y)> Positions(
        int length, (int X, int Y) origin, (int X, int Y) destination)
    {
        // Frame 0 is left out, so the first entry is already one step on and the last is the
        // destination.
        var result = new (int X, int Y)[length];
        for (int frame = 1; frame <= length; frame++)
            result[frame - 1] = Position(origin, destination, length, frame);
        return result;
    }
}
