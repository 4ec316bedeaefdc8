using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// The tile words of an animated layout: two pages of 16 sprites,
/// the second page starting <see cref="PageWords"/> words in.
/// </summary>
public sealed record InvocationLayout(ImmutableArray<int> Words)
{
    /// <summary>Where the second page starts in <see cref="Words"/>.</summary>
    public const int PageWords = 18;

    /// <summary>The tile bits OR'd onto each word before drawing.</summary>
    public const int TileBits = 0x8000;

    /// <summary>The tile word a sprite draws, from the first or second page.</summary>
    public int Tile(int sprite, bool second = false)
    {
        // The unsigned cast also turns a negative sprite into a large value, so only 0 to 15 pass
        // on either page.
        if ((uint)sprite >= 16)
            throw new ArgumentOutOfRangeException(nameof(sprite));
        // Sprite 3 on the second page reads word 21 (18 + 3), so Words needs at least 34 entries
        // for page two.
        return Words[(second ? PageWords : 0) + sprite] | TileBits;
    }
}
