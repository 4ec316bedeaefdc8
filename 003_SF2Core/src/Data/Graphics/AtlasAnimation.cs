/*
 * Animates two copies of the invocation picture: slot 0 on the sprites from 20 and slot 1 on the
 * sprites from 38. Each copy runs a three-state cycle. It waits, flies diagonally for eleven
 * updates, and then either restarts with a sound and StartShake or, once the countdown is over,
 * parks itself and decrements Toggle. A private counter releases the reaction hold, and
 * SlideBackground runs on every update.
 */
using System.Collections.Generic;

namespace SF2.Core.Data.Graphics;

// Atlas's battle effect moves two copies of the invocation picture diagonally across the field, each
// restarting with a sound and a shake until the counter expires, while the background slides.
public sealed class AtlasAnimation : SummonAnimation
{
    private const int PictureFirstSprite = 20;
    private const int SpellFirstSprite = 38;
    /// <summary>
    /// Counted down once per Update; it reaches zero on the 80th call.
    /// </summary>
    private int _hold = 80;

    public AtlasAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        S.SetInvocationPage(false);
        foreach (var wait in LoadInvocation(1))
        {
            yield return wait;
        }

        foreach (var wait in LoadInvocationFrame(1))
        {
            yield return wait;
        }

        // Slot 0 waits 6 updates before its first flight. Slot 1 waits one update and starts on
        // the mirrored side through word 4.
        S.Allocate(1);
        S.SetWord(0, 2, 6);
        S.Allocate(1);
        S.SetWord(1, 2, 1);
        S.SetWord(1, 4, 1);

        for (var sprite = 0; sprite < 16; sprite++)
        {
            S.SetValue(PictureFirstSprite + sprite, 2);
            S.SetValue(SpellFirstSprite + sprite, 2);
        }

        Arm(2);
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        Picture(0, PictureFirstSprite);
        Picture(1, SpellFirstSprite);

        if (--_hold == 0)
        {
            S.ReactionHold = false;
        }

        S.SlideBackground();
    }

    private void Picture(int slot, int firstSprite)
    {
        if (S.Word(slot, 0) == 0)
        {
            return;
        }

        S.AddWord(slot, 0, 1);
        var mirrored = S.Word(slot, 4) != 0;
        // Mirrored copies start near X 0x130 and move left, while the others start near X 0x10 and
        // move right. Speeds row 1 negates only the X step; both rows add the same Y step.
        var upperRight = mirrored ? 0x130 : 0x010;
        switch (S.Word(slot, 1))
        {
            case 0:
                S.AddWord(slot, 2, -1);
                if (S.Word(slot, 2) != 0)
                {
                    return;
                }

                // The age restarts at 1, so it reaches 12 on the eleventh flight update. That
                // update switches to state 2 and draws from the second page. Words 2 and 3, which
                // Step reads, start from zero.
                S.SetWord(slot, 0, 1);
                S.SetWord(slot, 1, 1);
                S.SetWord(slot, 2, 0);
                S.SetWord(slot, 3, 0);
                Grid(firstSprite, upperRight + S.Random(24), S.Random(48) + 16, mirrored, false);
                break;
            case 1:
                var direction = mirrored ? 1 : 0;
                var x = S.Step(slot, 2, Speeds[direction, 0]) + SpriteX(firstSprite);
                var y = S.Step(slot, 3, Speeds[direction, 1]) + SpriteY(firstSprite);
                if (S.Word(slot, 0) >= 12)
                {
                    S.SetWord(slot, 1, 2);
                }

                Grid(firstSprite, x, y, mirrored, S.Word(slot, 0) >= 12);
                break;
            default:
                if (S.Countdown == 0)
                {
                    S.SetWord(slot, 0, 0);
                    S.Toggle--;
                    Grid(firstSprite, 1, 1, mirrored, false);
                }
                else
                {
                    // A restart picks one of two sounds, waits 2 updates in state 0 and rerolls
                    // the side, so each pass may fly either way.
                    S.Sound(S.Random(2) == 0 ? 83 : 84);
                    S.StartShake();
                    S.SetWord(slot, 1, 0);
                    S.SetWord(slot, 2, 2);
                    S.SetWord(slot, 4, S.Random(2));
                }

                break;
        }
    }

    /// <summary>
    /// The picture group takes its position from the invocation picture; the other copy takes it
    /// from its first sprite.
    /// </summary>
    private int SpriteX(int firstSprite) => firstSprite == PictureFirstSprite ? S.InvocationX(0) : S.X(firstSprite);

    private int SpriteY(int firstSprite) => firstSprite == PictureFirstSprite ? S.InvocationY(0) : S.Y(firstSprite);

    private void Grid(int firstSprite, int x, int y, bool plain, bool secondPage) => S.InvocationGrid(
        firstSprite,
        x,
        y,
        plain ? S.InvocationLayout : S.InvocationMirrorLayout,
        secondPage,
        firstSprite == PictureFirstSprite);

    private static readonly int[,] Speeds = { { 0x900, 0xA00 }, { -0x900, 0xA00 } };
}
