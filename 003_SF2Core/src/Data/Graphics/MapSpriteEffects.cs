using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Modifications applied to a sprite frame.
/// </summary>
public static class MapSpriteEffects
{
    private const int Size = MapSpriteFrames.Size;

    /// <summary>
    /// Shifts the sheet down ImmersedSink rows and blanks the rows above;
    /// rows below ImmersedLastCopiedRow + ImmersedSink keep their own pixels.
    /// </summary>
    private const int ImmersedSink = 10;
    private const int ImmersedLastCopiedRow = 11;

    public static IndexedImage Immersed(IndexedImage frame)
    {
        var pixels = ImmutableArray.CreateBuilder<byte>(Size * Size);
        // Setting Count zero-fills the builder, so indexed writes work and MoveToImmutable finds
        // Count equal to capacity.
        pixels.Count = Size * Size;
        for (int row = 0; row < Size; row++)
        {
            for (int col = 0; col < Size; col++)
            {
                // Rows 0-9 are blank, rows 10-21 take source rows 0-11, and rows 22-23 keep their
                // own pixels. Source rows 12-21 are dropped.
                byte value = row < ImmersedSink
                    ? (byte)0
                    : row <= ImmersedLastCopiedRow + ImmersedSink
                        ? frame[col, row - ImmersedSink]
                        : frame[col, row];
                pixels[row * Size + col] = value;
            }
        }
        return new(Size, Size, pixels.MoveToImmutable());
    }

    /// <summary>
    /// Turns the frame a quarter turn: out[row][col] = in[col][23 - row].
    /// </summary>
    public static IndexedImage OrientLeft(IndexedImage frame)
    {
        var pixels = ImmutableArray.CreateBuilder<byte>(Size * Size);
        pixels.Count = Size * Size;
        for (int row = 0; row < Size; row++)
        {
            for (int col = 0; col < Size; col++)
                pixels[row * Size + col] = frame[23 - row, col];
        }
        return new(Size, Size, pixels.MoveToImmutable());
    }

    /// <summary>OrientLeft applied three times: a quarter turn the other way.</summary>
    public static IndexedImage OrientRight(IndexedImage frame)
        => OrientLeft(OrientLeft(OrientLeft(frame)));

    /// <summary>Keeps only the pixels of GhostColour, as colour 1; all others become 0.</summary>
    public static IndexedImage Ghost(IndexedImage frame)
    {
        var pixels = ImmutableArray.CreateBuilder<byte>(Size * Size);
        pixels.Count = Size * Size;
        for (int row = 0; row < Size; row++)
        {
            for (int col = 0; col < Size; col++)
                pixels[row * Size + col] = (byte)(frame[col, row] == GhostColour ? 1 : 0);
        }
        return new(Size, Size, pixels.MoveToImmutable());
    }

    private const byte GhostColour = 2;

    /// <summary>
    /// Both walk frames get the same effect, so the pair stays matched.
    /// </summary>
    public static MapSpriteFrames Apply(MapSpriteFrames frames, Func<IndexedImage, IndexedImage> effect)
        => new(effect(frames.Frame1), effect(frames.Frame2));
}
