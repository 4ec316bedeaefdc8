namespace SF2.Core.Data.Graphics;

/// <summary>
/// A beam spell's two half-beam sprites.
/// </summary>
public abstract class BeamAnimation : SpellAnimation
{
    protected BeamAnimation(SpellStage stage)
        : base(stage)
    {
    }

    // Every beam sprite draws with the $c000 palette and priority bits.
    protected const int PaletteAndPriority = 0xC000;

    // The horizontal flip bit ($800).
    protected const int MirrorBit = 0x800;

    // SpriteSize encodings (15 = 32×32 fields, 12 = 32×8 endcaps).
    protected const int Size4x4 = 15;
    protected const int Size1x4 = 12;

    // The spell tile numbers, counted from 1 at tile $520.
    protected static int SpellTile(int number) => 0x520 + number - 1;

    /// <summary>
    /// kPrismLaserScript InitScript with its toggle and hold flag.
    /// </summary>
    protected void Arm(int toggle, bool reactionHold)
    {
        // Countdown -1 keeps Update's Countdown == 0 check from clearing Toggle straight away.
        S.Countdown = -1;
        S.State = 1;
        S.Toggle = toggle;
        S.ReactionHold = reactionHold;
    }

    /// <summary>
    /// Callers pass the tile with PaletteAndPriority, and any MirrorBit, already ORed in.
    /// </summary>
    protected void Segment(int sprite, int x, int y, int size, int tile)
    {
        S.SetY(sprite, y);
        S.SetSize(sprite, size);
        S.SetTile(sprite, tile);
        S.SetX(sprite, x);
    }
}
