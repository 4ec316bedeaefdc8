/*
 * Blows up to 25 flakes on sprites 38 to 62 under a greyscale tint, each slot's word 0 being its
 * age. At age 2 a flake is built and its Y is copied into word 4. Its facing is set to a random
 * offset from a base of 80, or 208 when mirrored. Afterwards it moves four times the sine-table
 * step, X directly and Y through word 4, which is written back to the sprite every tick. Age 5
 * spawns the next flake when the countdown is nonzero and allocation succeeds, and age 38 clears
 * it.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// The snow breath: flakes blown from the foe within a small random arc, under a greyscale tint.
/// </summary>
public sealed class SnowBreathAnimation : SpellAnimation
{
    private const string Graphics = "snow.graphics";
    private const string Frames = "snow.frames";
    private const int TilesetSnow = 12;

    private const int FrameEntries = 17;

    private readonly int _angle;

    // Ticks since the start, used to pace the sound.
    private int _counter;

    public SnowBreathAnimation(SpellStage stage) : base(stage)
        => _angle = stage.Mirrored ? 208 : 80;

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var wrote in LoadTileset(TilesetSnow))
        {
            yield return wrote;
        }

        S.Allocate(1);
        S.Countdown = -1;
        S.State = 1;
        S.Toggle = 1;
        S.ReactionHold = true;

        StorePalette(SpellTint.Greyscale);
    }

    public override void Update()
    {
        // The tick counter wraps at 256, a multiple of 4, so the sound on every fourth tick keeps
        // its rhythm across the wrap.
        _counter = (_counter + 1) & 0xff;

        for (var slot = 0; slot < 25; slot++)
        {
            var counter = S.Word(slot, 0);
            var sprite = 38 + slot;

            if (counter != 0)
            {
                counter++;
                S.SetWord(slot, 0, counter);

                if (counter == 2)
                {
                    S.Construct(
                        S.Tables.Piece(Graphics, S.Mirrored ? 1 : 0),
                        sprite);
                    S.SetWord(slot, 4, S.Y(sprite));
                    S.SetWord(slot, 1, S.Random(40) + _angle);
                }
                else
                {
                    var (yStep, xStep) = SpellSine.At(S.Tables, S.Word(slot, 1) & 0xff);

                    S.AddX(sprite, S.Step(slot, 2, xStep * 4L));
                    S.AddWord(slot, 4, S.Step(slot, 3, yStep * 4L));

                    if (counter == 5)
                    {
                        if (S.Countdown != 0 && S.Allocate(1) != -1)
                        {
                            S.Toggle++;
                        }
                    }
                    else if (counter >= 38)
                    {
                        S.SetWord(slot, 0, 0);
                        S.Clear(sprite);
                        S.ReactionHold = false;
                        S.Toggle--;
                    }
                }
            }

            S.SetY(sprite, S.Word(slot, 4));
            S.SetFrame(Frames, 0, FrameEntries, sprite, S.Word(slot, 0));
        }

        // The sound every fourth tick.
        if ((_counter & 0b11) == 0)
        {
            S.Sound(120);
        }

        // Particles are shifted only while at least one flake is live.
        if (S.Toggle == 0)
        {
            return;
        }

        S.ShiftParticles();
    }
}
