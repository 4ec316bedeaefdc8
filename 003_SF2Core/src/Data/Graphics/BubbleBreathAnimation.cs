/*
 * Runs up to 16 bubbles on sprites 38 to 53, each slot's word 0 being its age. Setup loads the
 * tileset, yielding per write, and allocates the first bubble. It may override three palette
 * colours, then sets a countdown of 228 with one live bubble. Each Update ages every live slot:
 * age 1 appears, 2 to 39 rise, 40 pops, 41 to 79 fall, and 80 clears the slot. At age 10 a bubble
 * allocates the next one while fewer than 16 live and the countdown is nonzero, and Toggle counts
 * the live ones.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Bubbles that rise past a foe's face, pop, and drift down.
/// </summary>
/// <remarks>
/// With a variation of two or more, three colours of the tileset's sub-palette are replaced by
/// masked words of the bubble palette.
/// </remarks>
public sealed class BubbleBreathAnimation : SpellAnimation
{
    private const string Graphics = "bubble.graphics";
    private const string Frames = "bubble.frames";
    private const string Palette = "bubble.palette";
    private const int TilesetBubble = 0;

    private const int FrameEntries = 6;

    private const int Bubbles = 16;

    public BubbleBreathAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var wrote in LoadTileset(TilesetBubble))
        {
            yield return wrote;
        }

        S.Allocate(1);

        if ((S.VariationByte & 0b111) >= 2)
        {
            var writes = new List<PaletteOverride>(3);

            for (var i = 0; i < 3; i++)
            {
                writes.Add(new PaletteOverride(
                    2,
                    SpellTileset.PaletteIndexes[i],
                    new MdColor((ushort)(S.Tables.U16(Palette, 2 * i) & 0xeee))));
            }

            S.PaletteWrites = [.. writes];
        }

        S.Countdown = 228;
        S.State = 1;
        S.Toggle = 1;
        S.ReactionHold = true;

        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        for (var slot = 0; slot < Bubbles; slot++)
        {
            var counter = S.Word(slot, 0);
            var sprite = 38 + slot;

            if (counter != 0)
            {
                if (counter == 1)
                {
                    Appear(slot, sprite);
                }
                else if (counter < 40)
                {
                    Rise(slot, sprite);
                }
                else if (counter == 40)
                {
                    Pop(slot);
                }
                else if (counter < 80)
                {
                    Fall(slot, sprite);
                }
                else
                {
                    S.SetWord(slot, 0, 0);
                    S.Clear(sprite);
                    S.ReactionHold = false;
                    S.Toggle--;
                }

                // The word is read again because the last branch may have just cleared it; a
                // cleared bubble is neither aged nor framed.
                if (S.Word(slot, 0) != 0)
                {
                    counter++;
                    S.SetWord(slot, 0, counter);

                    S.SetFrame(Frames, 0, FrameEntries, sprite, counter);

                    if (counter == 10 && S.Toggle < Bubbles && S.Countdown != 0)
                    {
                        S.Allocate(1);
                        S.Toggle++;
                    }
                }
            }

            var tile = S.Tile(sprite);
            // This runs for every slot, live or not: bit 11 of the tile word follows bit 2 of the
            // slot's byte 1.
            S.SetTile(sprite, (S.Byte(slot, 1) & 0b100) != 0 ? tile | 0x800 : tile & ~0x800);
        }
    }

    private void Appear(int slot, int sprite)
    {
        S.SetWord(slot, 1, S.Random(512) + 320);
        S.SetWord(slot, 2, S.Random(256) - 512);
        S.Construct(S.Tables.Piece(Graphics, 0), sprite);
        S.Sound(104);
    }

    private void Rise(int slot, int sprite)
    {
        S.AddX(sprite, S.Step(slot, 3, S.Word(slot, 1)));

        // The vertical velocity in word 2 gains 28 on each rising tick and wraps as a 16-bit word.
        var velocity = (S.Word(slot, 2) + 28) & 0xffff;
        S.SetWord(slot, 2, velocity);

        S.AddY(sprite, S.Step(slot, 4, velocity));
    }

    private void Pop(int slot)
    {
        S.SetWord(slot, 1, 0);
        S.SetWord(slot, 2, S.Random(32) - 64);
        S.SetWord(slot, 3, 0);
        S.SetWord(slot, 4, 0);
    }

    private void Fall(int slot, int sprite)
    {
        // Word 1, zeroed by Pop, now counts fall ticks. The sideways offset is (count >> 1) & 3
        // capped at 2, so counts 4 and 6 both give 2, and bit 3 of byte 3 makes it negative.
        var accX = (S.Word(slot, 1) + 1) & 0xffff;
        S.SetWord(slot, 1, accX);

        var offset = (accX >> 1) & 3;

        if (offset >= 3)
        {
            offset = 2;
        }

        if ((S.Byte(slot, 3) & 0b1000) != 0)
        {
            offset = -offset;
        }

        S.AddX(sprite, offset);

        var velocity = (S.Word(slot, 2) - 32) & 0xffff;
        S.SetWord(slot, 2, velocity);

        S.AddY(sprite, S.Step(slot, 4, velocity));
    }
}
