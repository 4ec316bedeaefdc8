/*
 * Emits up to 25 blasts on sprites 38 to 62, each slot's word 0 counting its age. The constructor
 * picks the mouth point from the enemy sprite, and 53 gets its own point. Age 2 places a blast at
 * the mouth with random speeds. Ages 3 to 27 drift it while cycling its tile flags, age 28 turns
 * it, and later ages accelerate it along X only. At age 69 it is hidden and the live count in
 * Toggle drops. Only enemy sprite 53 also steps frames after the turn.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Violet blasts from a foe's mouth.
/// </summary>
/// <remarks>
/// Everyone emits from one of two points; Zeon alone also animates his blasts' frames.
/// </remarks>
public sealed class DemonBreathAnimation : SpellAnimation
{
    private const string Graphics = "demon.graphics";
    private const string Frames = "demon.frames";
    private const int TilesetDemon = 22;

    private const int FrameEntries = 10;

    private const int Zeon = 53;

    private const int ZeonMouthX = 176;
    private const int ZeonMouthY = 234;

    private const int OtherMouthX = 192;
    private const int OtherMouthY = 208;

    private const int PaletteAndPriority = 0xc000;

    private readonly bool _zeon;
    private readonly int _mouthX;
    private readonly int _mouthY;

    public DemonBreathAnimation(SpellStage stage) : base(stage)
    {
        _zeon = stage.EnemySprite == Zeon;
        _mouthX = stage.EnemySprite == Zeon ? ZeonMouthX : OtherMouthX;
        _mouthY = stage.EnemySprite == Zeon ? ZeonMouthY : OtherMouthY;
    }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var wrote in LoadTileset(TilesetDemon))
        {
            yield return wrote;
        }

        S.Allocate(1);
        S.Countdown = -1;
        S.State = 1;
        S.Toggle = 1;
        S.ReactionHold = true;

        StorePalette(SpellTint.Dim);
    }

    public override void Update()
    {
        for (var slot = 0; slot < 25; slot++)
        {
            var counter = S.Word(slot, 0);

            if (counter == 0)
            {
                continue;
            }

            var sprite = 38 + slot;

            counter++;
            S.SetWord(slot, 0, counter);

            if (counter == 2)
            {
                Appear(slot, sprite);
            }
            else if (counter < 28)
            {
                Drift(slot, sprite, counter);
            }
            else if (counter == 28)
            {
                Turn(slot, sprite);
            }
            else
            {
                S.AddWord(slot, 2, S.Word(slot, 1));
                S.AddX(sprite, S.Step(slot, 4, S.Word(slot, 2)));

                if (_zeon)
                {
                    S.SetFrame(Frames, 0, FrameEntries, sprite, counter);
                }

                if (counter >= 69)
                {
                    S.SetWord(slot, 0, 0);
                    S.Hide(sprite);
                    S.Toggle--;
                    S.ReactionHold = false;
                }
            }
        }
    }

    private void Appear(int slot, int sprite)
    {
        S.SetWord(slot, 2, S.Random(128) + 128);
        S.SetWord(slot, 3, S.Random(1280) - 768);
        S.SetWord(slot, 4, 0);
        S.SetWord(slot, 5, 0);

        S.Construct(S.Tables.Piece(Graphics, 0), sprite);

        // The mouth overrides the constructor's X and Y.
        S.SetX(sprite, _mouthX);
        S.SetY(sprite, _mouthY);

        S.Sound(117);
    }

    private void Drift(int slot, int sprite, int state)
    {
        S.AddX(sprite, S.Step(slot, 4, S.Word(slot, 2)));
        S.AddY(sprite, S.Step(slot, 5, S.Word(slot, 3)));

        if (state == 14)
        {
            S.SetTile(sprite, 0xc530);
        }

        var tile = S.Tile(sprite);
        // Adds one to the two-bit field in bits 11 and 12 each tick and keeps the other bits, so
        // 0xc530 becomes 0xcd30, then 0xd530, then 0xdd30, and then 0xc530 again. At age 14 the
        // freshly set 0xc530 already becomes 0xcd30 on the same tick.
        S.SetTile(sprite, ((tile + 2048) & 0x1800) | (tile & 0xe7ff));

        // Age 12 allocates the next blast while the countdown is nonzero and fewer than 25 are
        // live.
        if (state == 12 && S.Countdown != 0 && S.Toggle < 25)
        {
            S.Allocate(1);
            S.Toggle++;
        }
    }

    private void Turn(int slot, int sprite)
    {
        // After the turn, word 1 is an X acceleration that is added into the speed in word 2 on
        // each tick, and Y no longer changes.
        S.SetWord(slot, 1, S.Random(32) + 64);
        S.SetWord(slot, 2, 0);
        S.SetWord(slot, 4, 0);
        S.SetWord(slot, 5, 0);

        S.SetTile(sprite, 0xc540);
    }
}
