using System.Collections.Generic;
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

// Buff's single slot plays a sound each time its delay runs out, stepping the delay up or down until it leaves
// its range; the spell stops there or after the 285-frame counter.
public sealed class BuffAnimation : SpellAnimation
{
    private const int FlashColor = 0x2C2;
    private readonly int _step;
    private readonly int _delay;

    public BuffAnimation(SpellStage stage, bool second) : base(stage)
    {
        // The second kind counts the delay up 4..30, the first down 28..2. Each plays fourteen
        // sounds, stopping when the next value leaves 1-31.
        _step = second ? 2 : -2;
        _delay = second ? 2 : 30;
    }

    public override IEnumerable<bool> Setup()
    {
        S.Sound(77);
        foreach (var wait in CastFlash(FlashColor))
        {
            yield return wait;
        }

        S.ClearSlots();
        var flip = S.Allocate(1);
        // Word 1 set to 1 fires the first step on the first Update.
        S.SetWord(flip, 1, 1);
        S.SetWord(flip, 2, _delay);
        S.Countdown = 285;
        S.State = 1;
        S.Toggle = 1;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        if (S.Word(0, 0) == 0)
        {
            return;
        }

        S.AddWord(0, 0, 1);
        S.AddWord(0, 1, -1);
        if (S.Word(0, 1) != 0)
        {
            return;
        }

        var delay = S.Word(0, 2) + _step;
        if (delay <= 0 || delay >= 32)
        {
            // Zeroing Toggle ends the spell, while word 0 stays set.
            S.Toggle = 0;
            return;
        }

        S.SetWord(0, 1, delay);
        S.SetWord(0, 2, delay);
        S.Sound(97);
    }
}
