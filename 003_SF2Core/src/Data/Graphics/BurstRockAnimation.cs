/*
 * Spawns a chain of up to 16 rocks on sprites 38 to 53, each slot's word 0 counting its age.
 * Update adds one to every live age first, so age 2 is a rock's first live tick. At that tick the
 * rock picks its size, mirroring and a random place, and plays sound 116. At age 4 it allocates
 * the next rock while the countdown is nonzero and fewer than 16 live. Toggle tracks the live
 * count.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Rocks bursting at random places over the foe, each big or small and randomly mirrored.
/// </summary>
public sealed class BurstRockAnimation : SpellAnimation
{
    private const string Graphics = "burst.graphics";
    private const string Big = "burst.big";
    private const string Small = "burst.small";
    private const int Tileset = 16;

    private const int Objects = 16;

    public BurstRockAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();

        foreach (var wrote in LoadTileset(Tileset))
        {
            yield return wrote;
        }

        S.Allocate(1);
        // The spawn test only needs a nonzero countdown, and -1 passes it.
        S.Countdown = -1;
        S.State = 1;
        S.Toggle = 1;

        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        for (var slot = 0; slot < Objects; slot++)
        {
            var sprite = 38 + slot;
            var counter = S.Word(slot, 0);

            if (counter == 0)
            {
                continue;
            }

            S.AddWord(slot, 0, 1);

            if (S.Word(slot, 0) == 2)
            {
                // The low bit picks the rock's size, the next two its mirroring and flipping.
                var bits = S.Random(8);

                var big = (bits & 1) == 0;

                if (big)
                {
                    S.SetByte(slot, 2, 1);
                }

                S.Construct(
                    S.Tables.Piece(Graphics, big ? 1 : 0)
                        with { Mirrored = (bits & 0b010) != 0, Flipped = (bits & 0b100) != 0 },
                    sprite);

                // The random placement over the foe.
                S.SetX(sprite, S.Random(192) + 160);
                S.SetY(sprite, S.Random(128) + 160);

                S.Sound(116);
            }
            else if (S.Word(slot, 0) == 4 && S.Countdown != 0 && S.Toggle < Objects)
            {
                S.Allocate(1);
                S.Toggle++;
            }

            // A slot with byte 2 set plays the "burst.small" frames and finishes at age 11. Byte 2
            // is set when bit 0 of the random bits is 0. Any other slot plays "burst.big" and
            // finishes at age 14.
            if (S.Byte(slot, 2) != 0)
            {
                for (var quarter = 0; quarter < 2; quarter++)
                {
                    S.SetFrame(Small, 3 * quarter, 1, sprite, S.Word(slot, 0));
                }

                if (S.Word(slot, 0) < 11)
                {
                    continue;
                }
            }
            else
            {
                for (var half = 0; half < 3; half++)
                {
                    S.SetFrame(Big, 3 * half, 1, sprite, S.Word(slot, 0));
                }

                if (S.Word(slot, 0) < 14)
                {
                    continue;
                }
            }

            // The finished rock is reset and the live count goes down one.
            S.Hide(sprite);
            S.SetSize(sprite, 0);
            S.SetTile(sprite, 0);
            S.SetX(sprite, 1);
            S.SetWord(slot, 0, 0);
            S.Toggle--;
        }
    }
}
