using System.Collections.Generic;

namespace SF2.Core.Data.Graphics;

// Absorb has no effect of its own after the combat flash, leaving only the casting sound and palette fade
// that SpellAnimation.CastFlash owns.
public sealed class AbsorbAnimation : SpellAnimation
{
    private const int FlashColor = 0xF;

    public AbsorbAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        S.Sound(89);
        foreach (var wait in CastFlash(FlashColor))
        {
            yield return wait;
        }
    }

    /// <summary>
    /// Nothing runs per frame, since Setup never allocates slots or sets Countdown, State or
    /// Toggle.
    /// </summary>
    public override void Update()
    {
    }
}
