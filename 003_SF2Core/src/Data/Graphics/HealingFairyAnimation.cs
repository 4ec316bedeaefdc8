/*
 * Animates one or more fairies. Each fairy owns two consecutive slots and two sprites (body, then
 * wings), and dust puffs fill the remaining slots. Word 1 of a fairy is its state. When its low
 * two bits are 3 the fairy waits; otherwise it moves on a spiral whose radius grows when bit 0 is
 * clear and shrinks when it is set. Bit 2 chooses the respawn side and mirrors the tiles. Update
 * queues at most one dust position per update for Dust, which runs last. The private Word and
 * AddWord helpers map words 6 and above into the fairy's second slot.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

// Healing's fairies circle in and out along sine/cosine paths, flap their wings, respawn at the edges and
// drop small dust puffs that drift down and fade.
public sealed class HealingFairyAnimation : SpellAnimation
{
    private const string Offsets = "healing.offsets";
    private const string Graphics = "healing.graphics";
    private const string Respawn = "healing.respawn";
    private const int Tileset = 6;
    private const int FlashColor = 0xCAC;
    private const int PaletteAndPriority = 0xC000;
    private int _fairy1;
    private int _fairy2;
    private int _wings1;
    private int _wings2;
    private int _dust;
    private int _fairies;
    private bool _dustPending;
    private int _dustX;
    private int _dustY;

    public HealingFairyAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        // Healing: the casting sound plays ahead of the battle flash.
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

        // Each side's row holds five 16-bit tile offsets (10 bytes): two body tiles, two wing
        // tiles and the dust tile.
        var row = S.Mirrored ? 10 : 0;
        _fairy1 = S.Tables.U16(Offsets, row);
        _fairy2 = S.Tables.U16(Offsets, row + 2);
        _wings1 = S.Tables.U16(Offsets, row + 4);
        _wings2 = S.Tables.U16(Offsets, row + 6);
        _dust = S.Tables.U16(Offsets, row + 8);

        var variation = S.VariationByte & 7;
        // The low three bits of the variation byte give the fairy count as that value minus one,
        // except that 1 also gives one fairy; for example, 3 gives two fairies.
        _fairies = variation == 1 ? 1 : variation - 1;
        // Both kinds start waiting. When the wait ends, kind 3 becomes 4 (bit 2 set) and kind 7
        // wraps to 0 (bit 2 clear), so the side chosen here sets the first mirror setting.
        var kind = S.Mirrored ? 3 : 7;
        for (var fairy = 0; fairy < _fairies; fairy++)
        {
            var sprite = 38 + (2 * fairy);
            S.ConstructComplex(Graphics, S.Mirrored ? 2 : 0, 2, sprite, 0, S.Random(0x20));
            var slot = S.Allocate(1);
            S.SetWord(slot, 1, kind);
            S.SetWord(slot, 4, S.Random(0x1E) + 1);
            var counters = S.Allocate(1);
            S.SetWord(counters, 2, S.Random(0xC) + 1);
        }

        S.Countdown = -1;
        S.State = 1;
        S.Toggle = _fairies;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        for (var fairy = 0; fairy < _fairies; fairy++)
        {
            var slot = 2 * fairy;
            var sprite = 38 + (2 * fairy);
            if (Word(slot, 0) == 0)
            {
                continue;
            }

            AddWord(slot, 0, 1);
            if ((Word(slot, 1) & 3) == 3)
            {
                if (S.Countdown == 0)
                {
                    S.SetWord(slot, 0, 0);
                    S.Toggle--;
                    continue;
                }

                if (AddWord(slot, 4, -1) != 0)
                {
                    continue;
                }

                // Ending a wait restarts the age at 2 and moves word 1 to an even state, so the
                // radius grows. It sets the angle to (Random(0x10) + 230) << 4 on the 12-bit scale
                // and the radius to 0xF0. It also clears the fractional X and Y kept in words 4
                // and 5.
                S.SetWord(slot, 0, 2);
                S.SetWord(slot, 1, (Word(slot, 1) + 1) & 7);
                S.SetWord(slot, 2, (S.Random(0x10) + 230) << 4);
                S.SetWord(slot, 3, 0xF0);
                S.SetWord(slot, 4, 0);
                S.SetWord(slot, 5, 0);
                continue;
            }

            // At ages 0x2C and 72, word 1 steps on and the body tile changes. The first step makes
            // the state odd, so the spiral shrinks; the second makes it even again.
            if (Word(slot, 0) == 0x2C)
            {
                S.SetWord(slot, 1, Word(slot, 1) + 1);
                S.SetTile(sprite, (_fairy1 + 0x520 + PaletteAndPriority) | MirrorBit(slot));
            }

            if (Word(slot, 0) == 72)
            {
                S.SetWord(slot, 1, Word(slot, 1) + 1);
                S.SetTile(sprite, (_fairy2 + 0x520 + PaletteAndPriority) | MirrorBit(slot));
            }

            Move(slot, sprite);

            // Word 7 counts updates in its high byte and keeps the wing choice in bit 0. Every
            // fourth update the count resets and the wing tile swaps, keeping mirror bit 0x800.
            var wings = Word(slot, 7) + 0x100;
            if ((wings & 0xFF00) >= 0x0400)
            {
                wings &= 0xFF;
                var primaryWings = (wings & 1) == 0;
                wings ^= 1;
                S.SetTile(
                    sprite + 1,
                    ((primaryWings ? _wings2 : _wings1) + 0x520 + PaletteAndPriority) | (S.Tile(sprite + 1) & 0x800));
            }

            S.SetWord(slot, 7, wings);
            // Leaving the X range 0x60 to 0x180 advances word 1, so state 2 becomes 3 and state 6
            // becomes 7, both waiting states. Word 4, reloaded here, then serves as the wait. Bit
            // 2 picks the respawn entry (byte offset 0 or 4), and both sprites have their mirror
            // bit flipped.
            if (S.X(sprite) < 0x60 || S.X(sprite) > 0x180)
            {
                S.SetWord(slot, 1, Word(slot, 1) + 1);
                var segment = (Word(slot, 1) & 4) != 0 ? 4 : 0;
                S.SetWord(slot, 4, S.Random(0x1C) + 1);
                S.SetX(sprite, S.Tables.U16(Respawn, segment));
                S.SetX(sprite + 1, S.Tables.U16(Respawn, segment));
                var y = S.Random(0x20) + S.Tables.U16(Respawn, segment + 2);
                S.SetY(sprite, y);
                S.SetY(sprite + 1, y);
                S.SetTile(sprite, S.Tile(sprite) ^ 0x800);
                S.SetTile(sprite + 1, S.Tile(sprite + 1) ^ 0x800);
            }

            // Only one pending dust position is held, so a later fairy in the same update replaces
            // an earlier fairy's position.
            if (AddWord(slot, 8, -1) != 0)
            {
                continue;
            }

            S.SetWord(slot, 8, S.Random(12) + 3);
            var x = S.X(sprite);
            var y1 = S.Y(sprite);
            _dustPending = true;
            _dustX = x;
            _dustY = y1;
        }

        Dust();
    }

    private void Dust()
    {
        // Dust slots start right after the fairy slots. The first free slot takes the pending puff
        // 12 pixels right of and below the recorded spot. The request stays pending if no slot is
        // free.
        var firstSlot = 2 * _fairies;
        for (var row = 0; row < 25 - firstSlot; row++)
        {
            var slot = firstSlot + row;
            var sprite = 38 + firstSlot + row;
            if (S.Word(slot, 0) == 0)
            {
                if (!_dustPending)
                {
                    continue;
                }

                _dustPending = false;
                S.SetWord(slot, 0, 1);
                S.SetWord(slot, 1, 0);
                S.SetWord(slot, 2, 6);
                S.SetY(sprite, _dustY + 12);
                S.SetSize(sprite, 0);
                S.SetTile(sprite, _dust + 0x520 + PaletteAndPriority);
                S.SetX(sprite, _dustX + 12);
                continue;
            }

            S.AddWord(slot, 0, 1);
            S.AddY(sprite, 1);
            if (AddWord(slot, 2, -1) != 0)
            {
                continue;
            }

            // Every six updates a puff's tile steps back by one. The fifth step removes the puff,
            // so it falls one pixel per update for 30 updates.
            S.SetWord(slot, 2, 6);
            S.AddTile(sprite, -1);
            var frame = S.Word(slot, 1) + 1;
            S.SetWord(slot, 1, frame);
            if (frame <= 4)
            {
                continue;
            }

            S.SetWord(slot, 0, 0);
            S.SetWord(slot, 1, 0);
            S.Hide(sprite);
            S.SetSize(sprite, 0);
            S.SetTile(sprite, 0);
            S.SetX(sprite, 1);
        }
    }

    private void Move(int slot, int sprite)
    {
        var direction = Word(slot, 1);
        var angle = Word(slot, 2);
        var radius = Word(slot, 3);
        // Even states widen the radius by 0x14 and turn the angle by 6; angle >> 4 gives the 0–255
        // index passed to SpellSine.At. Odd states shrink the radius to no less than 0 and keep
        // the angle. X is negated unless bit 2 is set.
        if ((direction & 1) == 0)
        {
            radius += 0x14;
            angle = (angle + 6) & 0xFFF;
            S.SetWord(slot, 2, angle);
        }
        else
        {
            radius -= 0x14;
            if (radius < 0)
            {
                radius = 0;
            }
        }

        S.SetWord(slot, 3, radius);
        var (sine, cosine) = SpellSine.At(S.Tables, angle >> 4);
        var x = Fixed((long)cosine * radius >> 8, 4, slot);
        if ((direction & 4) == 0)
        {
            x = -x;
        }

        S.AddX(sprite, x);
        S.AddX(sprite + 1, x);

        var y = Fixed((long)sine * radius >> 8, 5, slot);
        S.AddY(sprite, y);
        S.AddY(sprite + 1, y);
    }

    /// <summary>
    /// Adds the step, which has 8 fraction bits, to the stored 16-bit remainder. It returns whole
    /// pixels truncated toward zero and keeps the signed remainder. For example, a sum of 0x234
    /// moves 2 pixels and keeps 0x34, and a sum of −0x234 moves −2 pixels and keeps −0x34.
    /// </summary>
    private int Fixed(long value, int word, int slot)
    {
        var sum = unchecked((short)((short)value + (short)Word(slot, word)));
        int low;
        int high;
        if (sum >= 0)
        {
            low = sum & 0xFF;
            high = sum >> 8;
        }
        else
        {
            low = unchecked(-((-sum) & 0xFF));
            high = unchecked(-(-sum >> 8));
        }

        S.SetWord(slot, word, low);
        return high;
    }

    private int MirrorBit(int slot) => (Word(slot, 1) & 4) != 0 ? 0x800 : 0;
    private int Word(int slot, int word) => word < 6 ? S.Word(slot, word) : S.Word(slot + 1, word - 6);

    private void SetWord(int slot, int word, int value)
    {
        if (word < 6)
        {
            S.SetWord(slot, word, value);
        }
        else
        {
            S.SetWord(slot + 1, word - 6, value);
        }
    }

    private int AddWord(int slot, int word, int delta)
    {
        if (word < 6)
        {
            S.AddWord(slot, word, delta);
        }
        else
        {
            S.AddWord(slot + 1, word - 6, delta);
        }

        return Word(slot, word);
    }
}
