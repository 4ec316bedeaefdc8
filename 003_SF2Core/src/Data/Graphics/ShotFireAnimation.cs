/*
 * Flies a missile on sprite 38 through a move, a wait and a second move, then switches to a burst
 * phase. In that phase each of sixteen slots, drawn on sprites 38 onward, places a random
 * explosion near the burst point, steps it through a frame table, then clears itself. Each live
 * burst starts another at its frame 4 while the countdown runs. Toggle counts the live bursts and
 * falls as each one ends, and ReactionHold is released once bursting begins.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Spell animation of a missile followed by up to sixteen randomly placed explosion bursts.
/// </summary>
public sealed class ShotFireAnimation(SpellStage stage) : SpellAnimation(stage)
{
    private const string Rows = "shot.rows"; // [Left, Right] × 6 × S16 {xStep, yStep, startX, startY, burstX, burstY}
    private const string Graphics = "shot.graphics"; // 2 single pieces
    private const string Explosions = "shot.explosions"; // 2 explosion graphics
    private const string BurstFrames = "shot.burstFrames"; // 2 × U16 {frame at 0, size at 2, tile at 4}
    private const string ExplosionFrames = "shot.explosionFrames"; // 3 × U16 {frame at 0, size at 2, tile at 4}
    private const int Tileset = 16; // missile.bin
    private const int MissileGraphic = 0x056C;
    private const int Bursts = 16;
    private const int PaletteAndPriority = 0b11000000_00000000; // missile: high priority, palette line 2

    private int _xStep, _yStep, _startX, _startY, _burstX, _burstY;
    private bool _bursting;

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var w in LoadTileset(Tileset)) yield return w;
        // Each row is six S16 values (12 bytes), so the mirrored row starts at offset 12.
        var row = S.Mirrored ? 12 : 0;
        _xStep = S.Tables.S16(Rows, row); _yStep = S.Tables.S16(Rows, row + 2);
        _startX = S.Tables.S16(Rows, row + 4); _startY = S.Tables.S16(Rows, row + 6);
        _burstX = S.Tables.S16(Rows, row + 8); _burstY = S.Tables.S16(Rows, row + 10);
        S.Construct(S.Tables.Piece(Graphics, S.Mirrored ? 1 : 0), 38);
        S.Allocate(1);
        S.Countdown = 285;
        S.State = 1; // flying only
        S.Toggle = 1; // starts at 1: flying ends when the countdown expires and all bursts finish
        S.ReactionHold = true;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        // Once bursting starts, the missile states no longer run.
        if (_bursting) { Burst(); return; }

        var slot = 0;
        S.AddWord(slot, 0, 1);
        var state = S.Word(slot, 1);
        if (state == 0)
        {
            Move(slot);
            MissileTile();
            if (S.Word(slot, 0) >= 20)
            {
                S.AddWord(slot, 1, 1);
                S.SetWord(slot, 2, 28);
            }
        }
        else if (state == 1)
        {
            S.AddWord(slot, 2, -1);
            if (S.Word(slot, 2) != 0) return;
            S.SetX(38, _startX);
            S.SetY(38, _startY);
            S.SetWord(slot, 0, 1);
            S.AddWord(slot, 1, 1);
            S.SetWord(slot, 3, 0);
            S.SetWord(slot, 4, 0);
        }
        else
        {
            Move(slot);
            MissileTile();
            // At frame 17 of the second pass, slot 0 is reset to frame 1 and state 0, so it
            // becomes the first burst and reuses sprite 38.
            if (S.Word(slot, 0) < 17) return;
            S.SetWord(slot, 0, 1);
            S.SetWord(slot, 1, 0);
            S.SetWord(slot, 2, 0);
            _bursting = true;
        }
    }

    private void Burst()
    {
        S.ReactionHold = false;
        for (var i = 0; i < Bursts; i++)
        {
            var slot = i;
            var sprite = 38 + i;
            // Idle slots have a zero frame word and are skipped.
            if (S.Word(slot, 0) == 0) continue;
            S.AddWord(slot, 0, 1);
            // The frame has already been advanced, so a new burst is built on its frame 2.
            if (S.Word(slot, 1) == 0)
            {
                // a random explosion graphic at a random spot; two random bits set the
                // tile's 0x0800 and 0x1000 flags
                var kind = S.Random.Invoke(2);
                S.SetWord(slot, 5, kind << 8); // explosion type
                // Each axis is offset by -40 to 39 around (_burstX, _burstY).
                S.ConstructComplex(Explosions, kind, 1, sprite, S.Random.Invoke(80) - 40 + _burstX, S.Random.Invoke(80) - 40 + _burstY);
                var randomum = S.Random.Invoke(4);
                if ((randomum & 1) != 0) S.SetTile(sprite, S.Tile(sprite) | 0x0800);
                if ((randomum & 2) != 0) S.SetTile(sprite, S.Tile(sprite) | 0x1000);
                S.AddWord(slot, 1, 1);
                S.Sound(116);
            }
            else
            {
                // A new burst starts only while the countdown is nonzero, fewer than sixteen are
                // live and Allocate succeeds, so Toggle stays at or below Bursts.
                if (S.Word(slot, 0) == 4 && S.Countdown != 0 && S.Toggle < Bursts && S.Allocate(1) >= 0) S.Toggle++;
                var pair = S.Word(slot, 5) == 0;
                // Kind 0 uses the two-entry burst table and ends at frame 9; kind 1 uses the
                // three-entry explosion table and ends at frame 12.
                Retarget(sprite, slot, pair ? BurstFrames : ExplosionFrames, pair ? 2 : 3);
                if (S.Word(slot, 0) < (pair ? 9 : 12)) continue;
                S.Clear(sprite);
                // Clearing both words makes the slot idle in state 0, and Toggle then drops by
                // one.
                S.SetWord(slot, 0, 0);
                S.SetWord(slot, 1, 0);
                S.Toggle--;
            }
        }
    }

    private void Move(int slot)
    {
        S.AddX(38, Step(slot, 3, _xStep));
        S.AddY(38, Step(slot, 4, _yStep));
    }

    private int Step(int slot, int word, int step)
    {
        var accum = step + S.Word(slot, word);
        int high;
        int low;
        // Uses the same 8.8 fixed-point split as the missile's other moves: the fractions in words
        // 3 and 4 carry between frames and truncate toward zero on both signs.
        if (accum >= 0) { low = accum & 0xFF; high = accum >> 8; }
        else { low = -(-accum & 0xFF); high = -(-accum >> 8); }
        S.SetWord(slot, word, low);
        return high;
    }

    private void MissileTile()
    {
        // Keeps the current tile's top five bits (0xF800) and combines them with the missile
        // graphic and the palette and priority bits.
        var tile = S.Tile(38) & 0xF800 | MissileGraphic | PaletteAndPriority;
        // Bit 1 of the frame counter flips every two frames, so frames 2, 3, 6 and 7 use the +4
        // graphic.
        if ((S.Word(0, 0) & 2) != 0) tile += 4; // the frame's alternate half
        S.SetTile(38, tile);
    }

    private void Retarget(int sprite, int slot, string table, int entries)
    {
        // Matches the slot's frame counter against the first word of each 6-byte entry; a frame
        // with no entry leaves size and tile unchanged.
        var frame = S.Word(slot, 0);
        for (var i = 0; i < entries; i++)
        {
            var entry = i * 6;
            if (S.Tables.U16(table, entry) != frame) continue;
            // Size comes from the high byte of the entry's second word. The tile keeps its top
            // five bits and takes the entry's tile plus a fixed base for the rest.
            S.SetSize(sprite, S.Tables.U16(table, entry + 2) >> 8);
            S.SetTile(sprite, (S.Tile(sprite) & 0xF800) + S.Tables.U16(table, entry + 4) + 0x0520);
            return;
        }
    }
}
