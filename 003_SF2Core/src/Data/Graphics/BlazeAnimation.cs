/*
 * Plays the Blaze spell. Setup reads one 10-byte row of variation data, arms a flame slot, a slot
 * per meteor and, when VariationByte bit 2 is set, a dragon slot. Update advances the flame and
 * every meteor, slides the background and moves the dragon while Toggle is nonzero. Toggle starts
 * at the meteor count plus one, and the flame and each meteor take one away as they retire after
 * Countdown hits zero. Meteors use slot 2 + i and sprite 40 + i, and the dragon takes the next
 * slot and sprite after the last meteor, so all of these indexes depend on _meteors.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Blaze: a flickering ground flame, falling meteors that explode on reaching
/// the bottom of the screen, and, for some variations, a dragon that circles
/// the target trailing a tail of sprites.
/// </summary>
public sealed class BlazeAnimation : SpellAnimation
{
    private const string Variations = "blaze.variations";
    private const string Ground = "blaze.ground";
    private const string FlameTiles = "blaze.flameTiles";
    private const string MeteorsTable = "blaze.meteors";
    private const string TailTable = "blaze.tail";
    private const string Destinations = "blaze.destinations";

    private const int TilesetBlaze = 2;
    private const int FlashColor = 0x022E;
    private const int PaletteAndPriority = 0xC000;
    private const int FlameFirstCount = 5;

    private int _ground, _x, _y1, _y2, _large;
    private int _meteors, _meteorX;
    private int _dragonX, _dragonY, _flameSlot;

    public BlazeAnimation(SpellStage stage) : base(stage) { }

    public override IEnumerable<bool> Setup()
    {
        S.Sound(77);
        foreach (var wait in CastFlash(FlashColor)) yield return wait;

        S.ClearSlots();
        foreach (var wait in LoadTileset(TilesetBlaze)) yield return wait;

        // Rows are 10 bytes and the mirrored rows start 40 bytes later; for example, Variation 1
        // mirrored reads from byte 50.
        int row = (S.Mirrored ? 0x28 : 0) + 10 * Variation;
        _ground = S.Tables.U8(Variations, row);
        _x = S.Tables.U8(Variations, row + 1);
        _y1 = S.Tables.U8(Variations, row + 2);
        _y2 = S.Tables.U8(Variations, row + 3);
        _large = S.Tables.U8(Variations, row + 4);
        _meteors = S.Tables.U8(Variations, row + 5);
        _meteorX = S.Tables.U8(Variations, row + 6);
        _dragonX = S.Tables.U8(Variations, row + 7);
        _dragonY = S.Tables.U8(Variations, row + 8);

        _flameSlot = S.Allocate(1);
        S.SetWord(_flameSlot, 1, FlameFirstCount);
        S.Allocate(2);

        S.ConstructComplex(Ground, _ground * 2, 2, 38, _x, _y1);

        // Each meteor's word 1 holds phase 0 in the high byte and a start pause in the low byte;
        // the pause grows by 8 per index, so the meteors start at staggered times.
        for (int i = _meteors - 1; i >= 0; i--)
        {
            int fallCount = (S.Random.Invoke(15) & 1) + 1; // 1 or 2
            int slot = S.Allocate(fallCount);
            S.SetWord(slot, 1, S.Random.Invoke(16) + 0x8 * i + 1);
        }

        if ((S.VariationByte & 4) != 0)
        {
            int slot = S.Allocate(1);
            // Dragon words: 1 is the current angle, 2 the target angle and 3 the speed that Dragon
            // swings between 256 and 768.
            S.SetWord(slot, 1, 64);

            S.SetWord(slot, 2, 64);
            S.SetWord(slot, 3, 128);

            // All 32 trail entries start at the dragon's origin, so the tail sprites begin stacked
            // rather than reading empty entries.
            for (int i = 0; i < 32; i++)
                S.SetTrail(i, _x + 128, _y1 + 128);
            S.ConstructComplex(Ground, 6, 8, 44, _x, _y1);
        }

        S.Countdown = -1;

        S.State = 1;
        S.Toggle = _meteors + 1;
        S.ReactionHold = true;
        StorePalette(SpellTint.Red);
    }

    public override void Update()
    {
        Flame();
        Meteors();
        S.SlideBackground();

        if (S.Toggle == 0) return;
        if ((S.VariationByte & 4) != 0) Dragon();
    }

    private void Flame()
    {
        int slot = _flameSlot;
        if (S.Word(slot, 0) == 0) return;
        S.AddWord(slot, 0, 1);
        // Reactions are released 40 frames after the flame starts.
        if (S.Word(slot, 0) == 40) S.ReactionHold = false;

        if (S.Countdown == 0)
        {
            S.Clear(38);
            S.Clear(39);
            S.SetWord(slot, 0, 0);
            S.Toggle--;
            return;
        }

        // Word 1 counts 5 ticks between flame frame swaps; word 3 bit 0x100 picks which pair of
        // FlameTiles words is shown.
        S.AddWord(slot, 1, -1);
        if (S.Word(slot, 1) == 0)
        {
            S.SetWord(slot, 1, 5);
            int flip = S.Word(slot, 3) ^ 0x100;
            S.SetWord(slot, 3, flip);

            // Each ground type has 8 bytes in FlameTiles: two 16-bit tiles per frame for sprites
            // 38 and 39.
            int screenFrame = _ground * 8 + ((flip & 0x100) != 0 ? 0 : 4);
            S.SetTile(38, S.Tables.U16(FlameTiles, screenFrame) + 1312 + PaletteAndPriority);
            S.SetTile(39, S.Tables.U16(FlameTiles, screenFrame + 2) + 1312 + PaletteAndPriority);
        }

        // On even frames both flame sprites are parked at Y 1, so the flame flickers.
        if ((S.Word(slot, 0) & 1) == 0)
        {
            S.SetY(38, 1);
            S.SetY(39, 1);
        }
        else
        {
            S.SetY(38, _y1 + 128);
            S.SetY(39, _y2 + 128);
        }
    }

    private void Meteors()
    {
        int firstSprite = 40;

        for (int i = 0; i < _meteors; i++)
        {
            int slot = 2 + i;
            int sprite = firstSprite + i;
            if (S.Word(slot, 0) == 0) continue;
            S.AddWord(slot, 0, 1);

            // The high byte of word 1 is the meteor phase (0 wait, 1 fall, 2 impact, 3 explosion)
            // and the low byte is that phase's counter.
            int phase = S.Word(slot, 1) >> 8;

            if (phase == 0)
            {
                int pause = ((S.Word(slot, 1) & 0xFF) - 1) & 0xFF;
                S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF00) | pause);
                if (pause != 0) continue;

                // The meteor starts falling (phase 1) with a tile timer of 6.
                S.SetWord(slot, 1, 0x0106);
                S.Construct(S.Tables.Piece(MeteorsTable, _large != 0 ? 4 : 0), sprite);
                if (!S.Mirrored) S.SetTile(sprite, S.Tile(sprite) | 0x800);
                S.SetX(sprite, S.Random.Invoke(96) + 128 + _meteorX);

                // Horizontal speed is 768 plus a random part, negated when the spell is not
                // mirrored; vertical speed is 1792 plus a random part.
                int speed = S.Random.Invoke(256) + 768;
                S.SetWord(slot, 2, S.Mirrored ? speed : -speed);
                S.SetWord(slot, 3, S.Random.Invoke(512) + 1792);
                S.Sound(110);
            }
            else if (phase == 1)
            {
                S.AddX(sprite, S.Step(slot, 4, S.SignedWord(slot, 2)));
                S.AddY(sprite, S.Step(slot, 5, S.SignedWord(slot, 3)));

                // Reaching Y 248 ends the fall.
                if (S.Y(sprite) >= 248)
                {
                    S.SetWord(slot, 1, 0x0200);
                }
                else
                {
                    // The timer alternates the falling tile every 6 frames: from 6 it reaches 0,
                    // reloads 70 (0x46) and counts down to 0x40, which has bit 6 set and reloads 6
                    // again.
                    int counter = ((S.Word(slot, 1) & 0xFF) - 1) & 0xFF;
                    S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF00) | counter);
                    if ((counter & 0x3F) != 0) continue;

                    bool endFinal = (counter & 0x40) != 0;
                    S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF00) | (endFinal ? 6 : 70));
                    // Small meteors read from byte 4 or 12 of MeteorsTable, and large ones from
                    // byte 36 or 44.
                    int tile = S.Tables.U16(MeteorsTable, (_large != 0 ? 32 : 0) + (endFinal ? 0 : 8) + 4) + PaletteAndPriority;
                    if (!S.Mirrored) tile |= 0x800;
                    S.SetTile(sprite, tile);
                }
            }
            else if (phase == 2)
            {
                S.SetWord(slot, 1, 0x0300);

                int x = S.X(sprite), y = S.Y(sprite);
                S.Construct(S.Tables.Piece(MeteorsTable, _large != 0 ? 6 : 2), sprite);
                S.SetX(sprite, x);
                S.SetY(sprite, y);
                // Word 5 keeps the impact Y so that later frames can restore it after hiding the
                // sprite.
                S.SetWord(slot, 5, y);

                S.StartShake();
            }
            else
            {
                int elapsed = ((S.Word(slot, 1) & 0xFF) + 1) & 0xFF;
                S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF00) | elapsed);

                if (elapsed == 6)
                {
                    int x = S.X(sprite), y = S.Y(sprite);
                    S.Construct(S.Tables.Piece(MeteorsTable, _large != 0 ? 7 : 3), sprite);
                    S.SetX(sprite, x);
                    // Six frames into the explosion the final piece is built; small meteors drop
                    // it 8 pixels lower.
                    S.SetWord(slot, 5, _large != 0 ? S.Word(slot, 5) : S.Word(slot, 5) + 8);
                    S.SetY(sprite, S.Word(slot, 5));
                    S.Sound(116);
                }

                // The explosion flickers by hiding the sprite on even frames.
                if ((S.Word(slot, 0) & 1) == 0) S.Hide(sprite);
                else S.SetY(sprite, S.Word(slot, 5));

                if (elapsed < 12) continue;
                S.Clear(sprite);
                if (S.Countdown == 0)
                {
                    S.SetWord(slot, 0, 0);
                    S.Toggle--;
                }
                else
                {
                    // Unless the spell is ending, the meteor rearms in phase 0 with a new random
                    // pause.
                    S.SetWord(slot, 0, 1);
                    S.SetWord(slot, 1, S.Random.Invoke(20) + 1);
                }
            }
        }
    }

    private void Dragon()
    {
        int slot = 2 + _meteors;
        int sprite = 40 + _meteors;
        S.AddWord(slot, 0, 1);

        // Word 3 rises and falls by 16 per frame between 256 and 768; bit 0 of word 7 holds the
        // direction.
        int x = S.Word(slot, 3);
        if ((S.Word(slot, 7) & 1) == 0)
        {
            x += 16;
            if (x >= 768) S.SetWord(slot, 7, S.Word(slot, 7) | 1);
        }
        else
        {
            x -= 16;
            if (x <= 256) S.SetWord(slot, 7, S.Word(slot, 7) & ~1);
        }
        S.SetWord(slot, 3, x);

        // The high byte of word 7 is the turn state: 1 turns the angle by +8, 2 by -8, and 0 means
        // the dragon is not turning.
        int state = S.Word(slot, 7) >> 8;
        if (state != 0)
        {
            int angle = (S.Word(slot, 1) + (state == 1 ? 8 : -8)) & 0xFF;
            S.SetWord(slot, 1, angle);
            // On reaching the target angle the dragon stops turning and goes straight for 6
            // frames, counted in word 8.
            if (angle == S.Word(slot, 2))
            {
                S.SetWord(slot, 7, S.Word(slot, 7) & 0xFF);
                S.SetWord(slot, 8, 6);
            }
            MoveDragon(slot, sprite, x);
        }
        else if (S.Word(slot, 8) != 0)
        {
            S.AddWord(slot, 8, -1);
            MoveDragon(slot, sprite, x);
        }
        else
        {
            int? destination = ChooseDestination(slot, sprite);
            if (destination is int next)
            {
                S.SetWord(slot, 2, next);
                int high = S.Word(slot, 1), low = next;
                if (high < low) (high, low) = (low, high);
                // The turn direction comes from the angle gap: under 128 gives state 2
                // (decreasing), otherwise state 1. Because & binds tighter than |, the low byte of
                // word 7 is kept.
                S.SetWord(slot, 7, S.Word(slot, 7) & 0xFF | ((high - low < 128 ? 2 : 1) << 8));
            }
            else MoveDragon(slot, sprite, x);
        }

        int angle2 = S.Word(slot, 1);
        // Angles from 64 to 191 set tile bit 0x800 on the dragon sprite, and all other angles
        // clear it.
        S.SetTile(40 + _meteors, S.Tile(40 + _meteors) & ~0x800 | ((angle2 >= 64 && angle2 < 192) ? 0x800 : 0));
    }

    /// <summary>
    /// Returns a new target angle only when the dragon is outside a box around its centre; each bit
    /// marks one side it has crossed, and null leaves it circling.
    /// </summary>
    private int? ChooseDestination(int slot, int sprite)
    {
        int x = S.X(sprite), y = S.Y(sprite);
        int centreX = _dragonX + 128, centreY = _dragonY + 128;
        int bits = 0, choices = 0;
        if (x < centreX) { bits |= 1; choices++; }
        if (y < centreY) { bits |= 2; choices++; }
        if (x > centreX + 128) { bits |= 4; choices++; }
        if (y > centreY + 80) { bits |= 8; choices++; }
        if (choices == 0) return null;
        // With a single crossed side the random spread is wider (65) than with two (33).
        int offset = S.Random.Invoke(choices - 1 == 0 ? 65 : 33);
        // This parses as (offset + table byte) & 0xF0, so the result is a multiple of 16 and the
        // angles stepped by 8 from 64 can still equal it.
        return offset + S.Tables.U8(Destinations, bits) & 0xF0;
    }

    /// <summary>
    /// Converts the angle and the radius argument into X and Y speeds, with the &gt;&gt; 7 scaling
    /// applied after the multiply, then records the new position in the trail.
    /// </summary>
    private void MoveDragon(int slot, int sprite, int radius)
    {
        var (sin, cos) = SpellSine.At(S.Tables, S.Word(slot, 1));
        S.AddX(sprite, S.Step(slot, 4, cos * radius >> 7));
        S.AddY(sprite, S.Step(slot, 5, sin * radius >> 7));
        int trail = Tail(slot, sprite);
        S.SetTrail(trail, S.X(sprite), S.Y(sprite));
    }

    private int Tail(int slot, int sprite)
    {
        // This is (word 9 + 1) & 31, a ring of 32 trail entries.
        int trailIndex = S.Word(slot, 9) + 1 & 31;
        S.SetWord(slot, 9, trailIndex);
        // recall counts in steps of 4, and each tail piece steps back by its table amount,
        // wrapping with & 124 (again applied after the subtraction).
        int recall = trailIndex * 4;
        int flicker = S.Word(slot, 6);
        for (int i = 0; i < 7; i++)
        {
            recall = recall - S.Tables.U16(TailTable, 2 * i) & 124;
            int entry = recall >> 2;
            S.SetX(sprite + 1 + i, S.TrailX(entry) + S.Tables.U16(TailTable, 2 * i + 2));
            int trailY = S.TrailY(entry) + S.Tables.U16(TailTable, 2 * i + 4);
            // Bit 1 of the flicker word alternates from piece to piece; with an odd count of 7
            // pieces, each piece is hidden one frame and shown the next.
            bool hidden = (flicker & 2) != 0;
            flicker ^= 2;
            if (hidden) S.SetY(sprite + 1 + i, 0);
            else S.SetY(sprite + 1 + i, trailY);
        }
        S.SetWord(slot, 6, flicker);
        return trailIndex;
    }
}
