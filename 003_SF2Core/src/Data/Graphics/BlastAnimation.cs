/*
 * Plays the Blast spell. Setup flashes, loads tiles and arms eight slash slots, one target-wave
 * slot and, for variation 3 and up, a dust slot and a cyclone-pair slot. Update then runs one
 * frame of each. Every per-frame method reads its slot by fixed index (slashes 0–7, wave 8, dust
 * 9, pair 10) and drives sprite 38 plus that index, so the order of the Allocate calls in Setup
 * must stay as it is. A slot whose word 0 is zero counts as idle and is skipped. Pair writes
 * _cycloneNow each frame so that CycloneDust can follow the moving cyclone.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Blast: eight slashes that appear at random around the target and fly
/// outward, a flickering wave over the target, and, for higher variations,
/// a cyclone pair that slides back and forth with dust beneath it.
/// </summary>
public sealed class BlastAnimation : SpellAnimation
{
    private const string Cyclone = "blast.graphics";
    private const string SlashShapes = "blast.slashes";
    private const string Frames = "blast.frames";
    private const string Waves = "blast.waves";
    private const string SlashTiles = "blast.slashTiles";
    private const string PulseTable = "blast.pulse";

    private const int TilesetBlast = 15;
    private const int FlashColor = 0x0CC2;
    private const int PaletteAndPriority = 0xC000;

    private const int SlashCount = 8;
    private const int TargetSlash = SlashCount;
    private const int DustSprite = 9, CyclonePair = 10;

    private int _x, _y, _cycloneX, _cycloneY, _large, _cycloneNow;

    public BlastAnimation(SpellStage stage) : base(stage) { }

    public override IEnumerable<bool> Setup()
    {
        S.Sound(77);
        foreach (var wait in CastFlash(FlashColor)) yield return wait;

        S.ClearSlots();
        foreach (var wait in LoadTileset(TilesetBlast)) yield return wait;

        // Only the low three bits pick the variation, so the cyclone needs variation 3 to 7;
        // otherwise _cycloneX stays at its default 0, which Update and Setup treat as "no
        // cyclone".
        int variation = S.VariationByte & 7;
        _x = S.Mirrored ? 312 : 208;
        _y = S.Mirrored ? 240 : 224;
        if (variation >= 3)
        {
            _cycloneX = S.Mirrored ? 168 : 64;
            _cycloneY = S.Mirrored ? 96 : 80;
            _cycloneNow = _cycloneX;
        }
        // Even variations give large slashes: variation 4 gives _large 1 and variation 3 gives 0.
        _large = ((variation & 1) != 0) ? 0 : 1;

        for (int i = 0; i < SlashCount; i++)
        {
            int slot = S.Allocate(1);
            // The high byte, one more than the random value, is the start delay that Slashes reads
            // back as byte 2, so the eight slashes appear at staggered times.
            S.SetWord(slot, 1, (S.Random.Invoke(32) + 1) << 8);
            S.SetValue(38 + i, 2);
        }

        int target = S.Allocate(1);
        // Byte 2 (phase) starts at 3 and byte 3 (delay) at 1, so Target's first tick expires the
        // delay and wraps the phase to 0, which places the first wave at once.
        const int sparkleHold = 3 << 8, sparkleAdvance = 1;
        S.SetWord(target, 1, sparkleHold | sparkleAdvance);
        S.SetValue(38 + TargetSlash, 2);

        if (_cycloneX != 0)
        {
            int dust = S.Allocate(1);
            const int dustPause = 1;
            S.SetWord(dust, 1, dustPause);
            // Word 2 is the Y that CycloneDust gives the dust sprite while it is visible.
            S.SetWord(dust, 2, _cycloneY + 180);

            int pair = S.Allocate(1);
            const int cyclonePhase = 2, cycloneTimer = 30;
            S.SetWord(pair, 1, cyclonePhase);
            // The pause byte starts at 30 rather than the 60 that Pair reloads, so the first
            // reversal comes after half a swing and the pair oscillates around its start point.
            S.SetWord(pair, 2, cycloneTimer << 8);

            // Builds three pieces from sprite 47: the dust at 47 and the two cyclone halves at 48
            // and 49.
            S.ConstructComplex(Cyclone, 0, 3, 38 + DustSprite,
                               _cycloneX, _cycloneY);
        }

        S.Countdown = -1;

        S.State = 1;
        S.Toggle = 1;
        S.ReactionHold = true;
        StorePalette(SpellTint.Dim);
    }

    public override void Update()
    {
        Slashes();
        Target();
        if (_cycloneX != 0) { CycloneDust(); Pair(); }
        S.Pulse(PulseTable);

        // Once Countdown reaches zero the animation signals it is done; slashes still in flight
        // finish because Slashes only stops rearming them.
        if (S.Countdown == 0) S.Toggle = 0;
    }

    private void Slashes()
    {
        for (int i = 0; i < SlashCount; i++)
        {
            int slot = i, sprite = 38 + i;
            // Idle slashes are skipped; a slash goes idle only after finishing its flight once
            // Countdown is zero.
            if (S.Word(slot, 0) == 0) { continue; }

            int delay = S.Byte(slot, 2);
            if (delay != 0)
            {
                delay = (delay - 1) & 0xFF;
                S.SetByte(slot, 2, delay);
                // When the delay runs out, Appear places the slash and sets word 0 to 1, so the
                // next frame starts counting steps from 2.
                if (delay == 0) Appear(slot, sprite);
            }
            else
            {
                S.AddWord(slot, 0, 1);
                int step = S.Word(slot, 0);

                if (step < 10)
                {
                    // Byte 3 is the style Appear stored in word 1 (0 or 1); the frame base is 0,
                    // 12, 24 or 36.
                    int shape =
                        (_large != 0 ? 24 : 0) + ((S.Byte(slot, 3) != 0) ? 12 : 0);
                    // The frame count is 3 for bases 0, 12 and 24 and drops to 2 for base 36,
                    // since (48 - 36) / 6 = 2.
                    S.SetFrame(Frames, shape, Math.Min(3, (48 - shape) / 6), sprite, step);
                }
                else
                {
                    // From step 10 the slash stops animating and flies; words 4 and 5 are the
                    // fractional accumulators that Step uses to turn the velocity in words 2 and 3
                    // into whole-pixel moves.
                    S.AddX(sprite, S.Step(slot, 4, S.SignedWord(slot, 2)));
                    S.AddY(sprite, S.Step(slot, 5, S.SignedWord(slot, 3)));

                    // Counting from step 2 after Appear, a slash animates for 8 frames, flies for
                    // 8 more and vanishes at step 18.
                    if (step >= 18)
                    {
                        S.Clear(sprite);
                        S.ReactionHold = false;
                        if (S.Countdown == 0)
                        {
                            S.SetWord(slot, 0, 0);
                        }
                        else S.SetByte(slot, 2, S.Random.Invoke(8) + 1);
                    }
                }
            }
        }
    }

    private void Appear(int slot, int sprite)
    {
        int roll = S.Random.Invoke(6);
        int size, tile, left, top;

        // The roll picks one of two styles; lower rolls get the first style, and the roll also
        // selects a 6-byte row in SlashShapes.
        if (roll < 4)
        {
            S.SetWord(slot, 1, 0);
            size = _large != 0 ? 0x500 : 0x000;
            tile = ((_large != 0) ? 1313 : 1312) + PaletteAndPriority;
            left = 1664;
            top = 1664;
        }
        else
        {
            S.SetWord(slot, 1, 1);
            size = _large != 0 ? 0x500 : 0x100;
            tile = ((_large != 0) ? 1337 : 1335) + PaletteAndPriority;
            left = 1920;
            top = 0xFF80;
        }

        // Each SlashShapes row holds a signed X offset at +0, a signed Y offset at +2 and tile
        // bits at +4; the position also gets a random jitter centred near 0.
        int index = roll * 6;
        S.SetY(sprite, (S.Random.Invoke(32) - 16) + S.Tables.S16(SlashShapes, index + 2) + _y);
        S.SetSize(sprite, size >> 8);
        S.SetTile(sprite, tile | S.Tables.U16(SlashShapes, index + 4));
        S.SetX(sprite, (S.Random.Invoke(32) - 16) + S.Tables.S16(SlashShapes, index) + _x);

        int velX = S.Random.Invoke(256) + left;
        // The velocity's sign is chosen opposite to the sign of the row's offset, so an offset of
        // +20 gives a negative X speed.
        S.SetWord(slot, 2, S.Tables.S16(SlashShapes, index) >= 0 ? -velX : velX);
        int velY = S.Random.Invoke(256) + top;
        S.SetWord(slot, 3, S.Tables.S16(SlashShapes, index + 2) >= 0 ? -velY : velY);

        S.SetWord(slot, 0, 1);
        S.SetWord(slot, 4, 0);
        S.SetWord(slot, 5, 0);
        S.Sound(114);
    }

    private void Target()
    {
        // The wave uses slot 8 and sprite 46, after the eight slashes.
        int slot = TargetSlash, sprite = 38 + TargetSlash;
        const int sparkleTick = 2;

        if (S.Word(slot, 0) == 0) return;
        S.AddWord(slot, 0, 1);

        // Byte 3 counts down in 8-bit arithmetic; the phase advances only on the tick it reaches
        // zero, normally every 2 ticks.
        int delay = (S.Byte(slot, 3) - 1) & 0xFF;
        S.SetByte(slot, 3, delay);
        if (delay != 0) return;
        S.SetByte(slot, 3, sparkleTick);

        int phase = (S.Byte(slot, 2) + 1) & 3;
        S.SetByte(slot, 2, phase);

        if (phase == 0)
        {
            // Bits 0–2 of the random value choose a Waves row, bits 3–6 jitter Y by -16 to -1 and
            // bits 7–10 jitter X by -24 to -9.
            int random = S.Random.Invoke(2047);
            S.SetWord(slot, 2, random & 7);
            int index = 6 * (random & 7);
            S.SetY(sprite, ((random >> 3) & 15) - 16 + S.Tables.S8(Waves, index + 1) + _y);
            S.SetX(sprite, ((random >> 7) & 15) - 24 + S.Tables.S8(Waves, index + 0) + _x);
            Wave(slot, sprite, 0);
        }
        else if (phase < 3)
        {
            Wave(slot, sprite, phase);
            if (phase == 2)
            {
                int index = 6 * S.Word(slot, 2);
                // On phase 2 the sprite is nudged by the row's unsigned step bytes at +4 and +5.
                S.AddX(sprite, S.Tables.U8(Waves, index + 4));
                S.AddY(sprite, S.Tables.U8(Waves, index + 5));
            }
        }
        else
        {
            S.Clear(sprite);
            // Phase 3 hides the wave and overrides the reload with 4, giving a longer gap before
            // the next wave.
            S.SetByte(slot, 3, 4);
        }
    }

    private void Wave(int slot, int sprite, int frame)
    {
        // Each Waves row is 6 bytes: X and Y offsets, a shape index, a tile high byte and two
        // nudge bytes; each shape has 6 bytes in SlashTiles, 2 per frame, holding size in the high
        // nibble and a tile offset.
        int index = 6 * S.Word(slot, 2);
        int pair = 6 * S.Tables.U8(Waves, index + 2) + 2 * frame;
        S.SetSize(sprite, S.Tables.U8(SlashTiles, pair) >> 4);
        S.SetTile(sprite, S.Tables.U8(SlashTiles, pair + 1)
                          + 1312 + PaletteAndPriority
                          + (S.Tables.U8(Waves, index + 3) << 8));
    }

    private void CycloneDust()
    {
        int slot = DustSprite, sprite = 38 + DustSprite;
        const int dustTick = 4;

        if (S.Word(slot, 0) == 0) return;
        S.AddWord(slot, 0, 1);

        // Same 8-bit countdown pattern as Target, reloaded every 4 ticks.
        int delay = (S.Byte(slot, 3) - 1) & 0xFF;
        S.SetByte(slot, 3, delay);
        if (delay != 0) return;
        S.SetByte(slot, 3, dustTick);

        int step = S.Byte(slot, 2) + 1;
        // When the step wraps to 0, the dust jumps under the cyclone's current X and is parked at
        // Y 1 for that step; steps 1 to 3 show tiles 1451, 1455 and 1459 plus palette bits.
        if (step >= 4) { step = 0; S.SetX(sprite, _cycloneNow + 8); }
        S.SetByte(slot, 2, step);

        if (step == 0)
        {
            S.SetY(sprite, 1);
        }
        else
        {
            S.SetY(sprite, S.Word(slot, 2));
            S.SetTile(sprite, 1447 + 4 * step + PaletteAndPriority);
        }
    }

    private void Pair()
    {
        int slot = CyclonePair, sprite = 38 + CyclonePair;

        if (S.Word(slot, 0) == 0) return;
        S.AddWord(slot, 0, 1);

        int delay = (S.Byte(slot, 3) - 1) & 0xFF;
        S.SetByte(slot, 3, delay);
        if (delay == 0)
        {
            S.SetByte(slot, 3, 4);

            // The cyclone frame cycles 0, 1, 2 every 4 ticks; each frame is 32 tiles on, and the
            // lower half uses the tile 16 after the upper.
            int frame = S.Byte(slot, 2) + 1;
            if (frame >= 3) frame = 0;
            S.SetByte(slot, 2, frame);

            int tile = 1355 + (frame << 5) + PaletteAndPriority;
            S.SetTile(sprite, tile);
            S.SetTile(sprite + 1, tile + 16);
        }

        // Both halves move by the same sub-pixel step from a ±192 speed, with byte 5 holding the
        // direction and word 3 as the accumulator.
        int step = S.Step(slot, 3, S.Byte(slot, 5) != 0 ? -192 : 192);
        S.AddX(sprite, step);
        S.AddX(sprite + 1, step);
        _cycloneNow = S.X(sprite);

        int pause = (S.Byte(slot, 4) - 1) & 0xFF;
        S.SetByte(slot, 4, pause);
        if (pause != 0) return;
        // After each 60-tick pause the direction bit in byte 5 flips, swinging the pair back.
        S.SetByte(slot, 4, 60);
        S.SetByte(slot, 5, S.Byte(slot, 5) ^ 1);
    }
}
