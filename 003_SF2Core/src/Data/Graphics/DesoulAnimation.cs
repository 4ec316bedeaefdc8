namespace SF2.Core.Data.Graphics;

/// <summary>The De-soul spell: the flash, the cast cloud, then the reaper, carrying
/// two souls when the variation asks for them.</summary>
public sealed class DesoulAnimation(SpellStage stage) : SpellAnimation(stage)
{
    private const string Souls = "desoul.souls", Graphics = "desoul.graphics";
    private const int Tileset = 13, FlashColor = 546;
    private int _centreX, _centreY, _slot;

    /// <summary>
    /// Setup runs as an iterator. The steps after the last yield run only if the caller enumerates
    /// it to the end.
    /// </summary>
    public override IEnumerable<bool> Setup()
    {
        S.Sound(77);
        foreach (bool first in CastFlash(FlashColor)) yield return first;
        S.ClearSlots();
        S.ClearSprites();
        foreach (bool first in LoadTileset(Tileset)) yield return first;

        if (!S.Mirrored) { _centreX = 192; _centreY = 152; }
        else { _centreX = 272; _centreY = 168; }
        _slot = S.Allocate(1);
        // Word 1 is the angle. Word 2 holds the speed in its high byte (128) and the frame delay
        // in its low byte (0). Word 3 holds the flags over the radius (0). Unmirrored starts at
        // angle 128 with bit 0x200 (mirrored facing) set, which matches Approach's rule for angles
        // of 128 and above.
        S.SetWord(_slot, 1, S.Mirrored ? 0 : 128);
        S.SetWord(_slot, 2, 0x8000);
        S.SetWord(_slot, 3, S.Mirrored ? 0 : 512);

        int parts = 1;
        // Variations from 2 up carry the souls, and Toggle counts the reaper plus the two souls.
        if ((S.VariationByte & 7) >= 2)
        {
            // The soul slots are written and read here and in Update by number, as 1 and 2. Both
            // start at angle 0x20. Soul 1 first turns after 30 frames and soul 2 after 20, and
            // 0x301 starts soul 2 moving the other way with a one-frame wait.
            S.SetWord(S.Allocate(1), 1, 0x20);
            S.SetWord(1, 2, 30);    // countdown before a shift
            S.SetWord(1, 3, 3);
            S.SetWord(S.Allocate(1), 1, 0x20);
            S.SetWord(2, 2, 20);
            S.SetWord(2, 3, 0x301);
            S.Construct(S.Tables.Piece(Souls, 0), 42);
            S.Construct(S.Tables.Piece(Souls, 1), 43);
            parts += 2;
        }
        S.Toggle = parts;
        S.Countdown = -1;
        S.State = 1;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        if (S.Word(_slot, 0) != 0)
        {
            Approach();
            // A spent countdown clears Toggle, which stops the souls while the reaper keeps
            // circling.
            if (S.Countdown == 0) S.Toggle = 0;
        }
        if (S.Toggle == 0) return;
        if ((S.VariationByte & 2) != 0)
        {
            Soul(1, 42, -16);
            Soul(2, 43, 32);
        }
    }

    /// <summary>The reaper circling: its speed (word 2's high byte, swinging between
    /// 128 and 208), its angle (word 1, advanced by the speed / 64) and its facing,
    /// switched at the half turn.</summary>
    private void Approach()
    {
        int flags = S.Word(_slot, 3), speed = S.Word(_slot, 2) >> 8;
        if ((flags & 0x400) == 0)
        {
            if (++speed >= 208) S.SetWord(_slot, 3, flags |= 0x400);
        }
        else if (--speed <= 128) S.SetWord(_slot, 3, flags &= ~0x400);
        S.SetWord(_slot, 2, speed << 8 | S.Word(_slot, 2) & 0xFF);

        // + binds before &, so the sum wraps at 256. Speeds 128 to 191 add 2 a frame, and 192 to
        // 208 add 3.
        int angle = S.Word(_slot, 1) + (speed >> 6) & 0xFF;
        S.SetWord(_slot, 1, angle);

        // Setup leaves this delay at 0, and the writes below never store 0. So the delay-0
        // branches build the reaper on the first frame only; after that it is rebuilt only when
        // the angle crosses 128.
        int delay = S.Word(_slot, 2) & 0xFF;
        if ((flags & 0x200) == 0)
        {
            if (delay == 0) Reaper(mirrored: false);
            else if (angle >= 128)
            {
                S.SetWord(_slot, 3, flags |= 0x200);
                Reaper(mirrored: true);
            }
        }
        else
        {
            if (delay == 0) Reaper(mirrored: true);
            else if (angle <= 128)
            {
                S.SetWord(_slot, 3, flags &= ~0x200);
                Reaper(mirrored: false);
            }
        }

        Place();
        delay = S.Word(_slot, 2) & 0xFF;
        // After a build the delay counts down from 14, then runs in 28-frame rounds, flipping bit
        // 0x100 at each reload.
        if ((delay - 1 & 0xFF) == 0) { delay = 28; S.SetWord(_slot, 3, S.Word(_slot, 3) ^ 0x100); }
        else delay = delay - 1 & 0xFF;
        S.SetWord(_slot, 2, S.Word(_slot, 2) & 0xFF00 | delay);
    }

    /// <summary>Builds the reaper's four parts from sprite 38 on, facing either way,
    /// and resets the frame delay.</summary>
    private void Reaper(bool mirrored)
    {
        const int part = 38;
        S.ConstructComplex(Graphics, mirrored ? 4 : 0, 4, part, S.X(part) - 128, S.Y(part) - 112);
        for (int i = 0; i < 4; i++) S.SetValue(part + i, mirrored ? 2 : 1);
        S.SetWord(_slot, 2, S.Word(_slot, 2) & 0xFF00 | 14);
        S.Sound(106);
    }

    /// <summary>The reaper's position on an ellipse round the centre, from the slot's
    /// angle and its breathing radius (bit 11 of the flags: the radius grows).</summary>
    private void Place()
    {
        int flags = S.Word(_slot, 3);
        // The radius starts at 0 with the grow bit clear, so the first frame wraps it to 255. It
        // then shrinks to 0, grows to 254, and shrinks again.
        int radius = flags & 0xFF;
        if ((flags & 0x800) == 0)
        {
            radius = (radius - 1) & 0xFF;
            if (radius == 0) S.SetWord(_slot, 3, flags |= 0x800);
        }
        else
        {
            radius = (radius + 1) & 0xFF;
            if (radius >= 254) S.SetWord(_slot, 3, flags &= ~0x800);
        }
        S.SetWord(_slot, 3, S.Word(_slot, 3) & 0xFF00 | radius);

        (int sin, int cos) = SpellSine.At(S.Tables, S.Word(_slot, 1));
        // The shift binds after +, so x moves by cos × (6144 + 16 × radius) / 32768 and y by sin ×
        // (2048 + 4 × radius) / 32768. At radius 0 the ellipse is three times as wide as it is
        // tall.
        int x = _centreX + (cos * (0x3000 + (radius << 5) >> 1) >> 15);
        int y = _centreY + (sin * (0x1000 + (radius << 3) >> 1) >> 15);
        const int part = 38;
        // The painted square's four corners.
        S.SetX(part, x); S.SetX(part + 1, x); S.SetX(part + 2, x + 32); S.SetX(part + 3, x + 32);
        S.SetY(part, y); S.SetY(part + 1, y + 32); S.SetY(part + 2, y); S.SetY(part + 3, y + 32);
    }

    /// <summary>One carried soul beside the reaper: its angle (word 1) walks by the
    /// direction bit (0x100), its tile steps by 4 each time the wait (word 3's low
    /// byte) runs out, turning way on bit 9, and when the countdown (word 2) ends the
    /// direction and the tile's flip turn.</summary>
    private void Soul(int slot, int sprite, int offset)
    {
        if (S.Word(slot, 0) == 0) return;
        S.AddWord(slot, 0, 1);
        int angle = S.Word(slot, 1);
        angle = (S.Word(slot, 3) & 0x100) != 0 ? angle + 1 : angle - 1;
        S.SetWord(slot, 1, angle);
        // The shift keeps the sign, so a negative angle puts the soul left of the reaper. Soul 1
        // swings between angles 2 and 62 (offsets 1 to 31), and soul 2 between -8 and 52 (offsets
        // -4 to 26).
        S.SetX(sprite, S.X(38) + (angle >> 1));
        S.SetY(sprite, S.Y(38) + offset);

        int wait = (S.Word(slot, 3) & 0xFF) - 1;
        if (wait == 0)
        {
            // The bit is read before it flips, so the tile steps +4 and -4 in turn every 6 frames,
            // once the first wait (3 or 1) runs out.
            bool outbound = (S.Word(slot, 3) & 0x200) != 0;
            S.SetWord(slot, 3, S.Word(slot, 3) & 0xFF00 | 6);
            S.SetWord(slot, 3, S.Word(slot, 3) ^ 0x200);
            S.AddTile(sprite, outbound ? -4 : +4);
        }
        else S.SetWord(slot, 3, S.Word(slot, 3) & 0xFF00 | wait & 0xFF);

        S.AddWord(slot, 2, -1);
        if (S.Word(slot, 2) != 0) return;
        S.SetWord(slot, 2, 60);
        S.SetWord(slot, 3, S.Word(slot, 3) ^ 0x100);
        S.SetTile(sprite, S.Tile(sprite) ^ 0x800);
    }
}
