namespace SF2.Core.Data.Graphics;

/// <summary>
/// Parsed 8-byte animation header describing frame counts and the location
/// of the spell-launch frame within the sequence.
/// </summary>
public sealed record AnimationHeader(
    int FrameCount,
    int SpellStartFrame,
    int SpellAnimation,
    bool EndsWithSpellAnimation)
{
    /// <summary>
    /// 255 means no value; it is the largest value one header byte can hold.
    /// </summary>
    public const int None = 255;
}
