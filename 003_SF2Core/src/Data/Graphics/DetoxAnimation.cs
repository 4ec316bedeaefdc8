/*
 * Plays a gem in slot 0 on sprite 38 that grows, orbits while launching sparks, and shrinks away.
 * Update advances the gem first and then spark slots 1 to 24 (sprites 39 to 62), so sparks keep
 * falling after the gem is gone. Orbit sets _phase to 2 when the countdown reaches zero, which
 * switches Retarget from the grow table to the shrink table; both tables are keyed by the gem's
 * age in word 0. Toggle counts the gem plus live sparks.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

// Detox's gem grows through a size/tile ladder, orbits while dropping sparks from its centre, and shrinks away
// once the counter expires.
public sealed class DetoxAnimation : SpellAnimation
{
    private const string Graphics = "detox.graphics";
    private const string Grow = "detox.grow";
    private const string Shrink = "detox.shrink";
    private const string Spark = "detox.spark";
    private const int Tileset = 7;
    private const int FlashColor = 0xA8A;
    private const int PaletteAndPriority = 0xC000;
    private const int Sparks = 24;
    private int _grown;
    private int _phase;

    public DetoxAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        S.Sound(77);
        foreach (var wait in CastFlash(FlashColor))
        {
            yield return wait;
        }

        S.ClearSlots();
        foreach (var wait in LoadTileset(Tileset))
        {
            yield return wait;
        }

        var gem = S.Allocate(1);
        // Word 1 of the gem is its spark timer. Starting it at 1 makes Orbit launch a spark on the
        // first update.
        S.SetWord(gem, 1, 1);
        S.Construct(S.Tables.Piece(Graphics, 0), 38);
        S.Countdown = -1;
        S.State = 1;
        S.Toggle = 1;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        const int sprite = 38;
        if (S.Word(0, 0) != 0)
        {
            S.AddWord(0, 0, 1);
            // Orbit resets the age to 1 when it sets _phase, so the shrink table is read from age
            // 2 onward and the gem is removed at age 0x26.
            if (_phase == 2)
            {
                Retarget(sprite, Shrink);
                if (S.Word(0, 0) >= 0x26)
                {
                    S.SetWord(0, 0, 0);
                    S.Hide(sprite);
                    S.Toggle--;
                }
            }
            else
            {
                if (_grown == 0)
                {
                    Retarget(sprite, Grow);
                    if (S.Word(0, 0) >= 0x26)
                    {
                        _grown = 1;
                    }
                }

                Orbit(sprite);
            }
        }

        SparkLauncher();
    }

    private void Orbit(int sprite)
    {
        var angle = S.Word(0, 2);
        int radius;
        // Bit 0x100 of word 3 picks the half of the path. While it is clear, the angle falls by 8
        // with X base 0x130 until it hits 0x88, then jumps to 8 and the bit is set. While it is
        // set, the angle rises by 8 with X base 0xD0 until it wraps from 0 to 8, then jumps to
        // 0x78 and the bit is cleared.
        if ((S.Word(0, 3) & 0x100) == 0)
        {
            angle = (angle - 8) & 255;
            if (angle == 0x88)
            {
                S.SetWord(0, 3, S.Word(0, 3) | 0x100);
                angle = 8;
            }

            radius = 0x130;
        }
        else
        {
            angle = (angle + 8) & 255;
            if (angle == 8)
            {
                S.SetWord(0, 3, S.Word(0, 3) & ~0x100);
                angle = 0x78;
            }

            radius = 0xD0;
        }

        S.SetWord(0, 2, angle);
        var (sine, cosine) = SpellSine.At(S.Tables, angle);
        S.SetX(sprite, radius + ((cosine * 0x1800) >> 15));
        S.SetY(sprite, 0xC0 + ((sine * 0x800) >> 15));
        S.SetValue(sprite, angle < 0x80 ? 1 : 2);

        if (S.Countdown == 0 && _phase < 2)
        {
            S.SetWord(0, 0, 1);
            _phase = 2;
        }

        S.AddWord(0, 1, -1);
        if (S.Word(0, 1) != 0)
        {
            return;
        }

        // A spark is launched every Random(8)+2 updates while Toggle is below 25. Each spark
        // starts 8 pixels right of and below the gem.
        S.SetWord(0, 1, S.Random(8) + 2);
        if (S.Toggle >= 25)
        {
            return;
        }

        var slot = S.Allocate(1);
        S.SetWord(slot, 2, S.X(sprite) + 8);
        S.SetWord(slot, 3, S.Y(sprite) + 8);
        S.Toggle++;
    }

    private void SparkLauncher()
    {
        for (var index = 1; index <= Sparks; index++)
        {
            var slot = index;
            var sprite = 38 + index;
            if (S.Word(slot, 0) == 0)
            {
                continue;
            }

            S.AddWord(slot, 0, 1);
            // Word 1 packs the frame into its high byte and a 6-update delay into its low byte. A
            // zero frame means the spark is still to be built; building it copies the gem's value
            // and stores 0x106 (frame 1, delay 6).
            if ((S.Word(slot, 1) >> 8) == 0)
            {
                S.Construct(S.Tables.Piece(Spark, 0), sprite);
                S.SetX(sprite, S.Word(slot, 2));
                S.SetY(sprite, S.Word(slot, 3));
                S.SetValue(sprite, S.Value(38));
                S.SetWord(slot, 1, 0x106);
                continue;
            }

            S.AddY(sprite, 1);
            var delay = (S.Word(slot, 1) & 0xFF) - 1;
            if (delay != 0)
            {
                S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF00) | (delay & 0xFF));
                continue;
            }

            S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF00) | 6);
            // Each frame step adds one to the tile. The step to frame 6 clears the slot instead,
            // so a spark lives 30 updates after it is built and falls one pixel per update.
            var frame = ((S.Word(slot, 1) >> 8) + 1) & 0xFF;
            S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF) | (frame << 8));
            S.AddTile(sprite, 1);
            if ((byte)frame <= 5)
            {
                continue;
            }

            S.SetWord(slot, 0, 0);
            S.SetWord(slot, 1, 0);
            S.Hide(sprite);
            S.SetSize(sprite, 0);
            S.SetTile(sprite, 0);
            S.SetX(sprite, 1);
            S.Toggle--;
        }
    }

    /// <summary>
    /// Scans six rows of three 16-bit words (age, size in the high byte, tile offset) for a row
    /// whose age equals the gem's; row 2, for example, starts at byte offset 12. A match sets the
    /// size and tile and keeps the top five tile bits. No match leaves the sprite unchanged.
    /// </summary>
    private void Retarget(int sprite, string table)
    {
        var frame = S.Word(0, 0);
        for (var index = 0; index < 6; index++)
        {
            var offset = 6 * index;
            if (S.Tables.U16(table, offset) != frame)
            {
                continue;
            }

            S.SetSize(sprite, S.Tables.U16(table, offset + 2) >> 8);
            S.SetTile(sprite, (S.Tile(sprite) & 0xF800) + S.Tables.U16(table, offset + 4) + 0x520);
            return;
        }
    }
}
