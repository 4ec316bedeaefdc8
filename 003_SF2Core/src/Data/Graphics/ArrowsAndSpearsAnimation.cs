/*
 * Loads the tileset, reads one row of step and start values from the arrows table, and builds one
 * or two volley sprites from sprite 38 on. Update then drives the allocated slot through three
 * states kept in its word 1: a first horizontal pass, a wait counted down in word 2, and a second
 * pass from the table's start positions. The second pass clears ReactionHold and Toggle once it
 * reaches frame 16. Word 0 counts frames and word 3 carries the fractional part of the movement.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Spell animation of a volley of spears or arrows. Variation 0 fires a single volley; any other
/// variation fires a second volley alongside it.
/// </summary>
public sealed class ArrowsAndSpearsAnimation(SpellStage stage) : SpellAnimation(stage)
{
    private const string Rows = "arrows.rows"; // S16 {xStep, start1.x, start2.x, startY} per row
    private const string Graphics = "arrows.graphics";
    private const int Tileset = 5; // weap_ball.bin
    private const int PaletteAndPriority = 0b11000000_00000000;

    private int _xStep, _start1, _start2, _startY, _second, _slot;

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var w in LoadTileset(Tileset)) yield return w;
        // Rows are 8 bytes, four S16 values, and the mirrored set begins 24 bytes (three rows) in.
        // For example, mirrored with variation 1 reads offsets 32, 34, 36 and 38.
        var row = (S.Mirrored ? 24 : 0) + 8 * Variation;
        _xStep = S.Tables.S16(Rows, row); _start1 = S.Tables.S16(Rows, row + 2);
        _start2 = S.Tables.S16(Rows, row + 4); _startY = S.Tables.S16(Rows, row + 6);
        _second = Variation == 0 ? 0 : 1;
        // Builds _second + 1 pieces from sprite 38, so the second volley, when present, is sprite
        // 39.
        S.ConstructComplex(Graphics, (S.Mirrored ? 6 : 0) + 2 * Variation, _second + 1, 38, 0, 0);
        _slot = S.Allocate(1);
        S.Countdown = 114;
        S.State = 1; // flying only — the animation has no impact/END phase
        S.Toggle = 1;
        S.ReactionHold = true;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        var slot = _slot;
        // A zero frame word marks the slot as idle, and nothing moves until it is set.
        if (S.Word(slot, 0) == 0) return;
        S.AddWord(slot, 0, 1); // animation frame
        var state = S.Word(slot, 1);
        if (state == 0)
        {
            Move(slot);
            if (S.Word(slot, 0) >= 18)
            {
                S.AddWord(slot, 1, 1);
                S.SetWord(slot, 2, 34);
            }
        }
        else if (state == 1)
        {
            S.AddWord(slot, 2, -1);
            if (S.Word(slot, 2) != 0) return;
            // The second pass restarts from the table's start coordinates, with the frame counter
            // back at 1 and both fraction words cleared so no leftover fraction shifts the first
            // step.
            S.SetX(38, _start1);
            S.SetY(38, _startY);
            if (_second != 0)
            {
                S.SetX(39, _start2);
                S.SetY(39, _startY);
            }
            S.SetWord(slot, 0, 1);
            S.AddWord(slot, 1, 1);
            S.SetWord(slot, 3, 0);
            S.SetWord(slot, 4, 0);
        }
        else
        {
            Move(slot);
            if (S.Word(slot, 0) >= 16)
            {
                S.ReactionHold = false;
                S.Toggle = 0;
            }
        }
    }

    private void Move(int slot)
    {
        // Both volleys move horizontally only
        var accum = _xStep + S.Word(slot, 3);
        int high;
        int low;
        // accum is 8.8 fixed point: the high part is whole pixels and the low byte is carried in
        // word 3. With _xStep 384 the moves go 1, 2, 1, 2 pixels, or 1.5 per frame. A negative
        // accum is split on its magnitude, so -384 moves -1 and keeps -128.
        if (accum >= 0) { low = accum & 0xFF; high = accum >> 8; }
        else { low = -(-accum & 0xFF); high = -(-accum >> 8); }
        S.SetWord(slot, 3, low);
        S.AddX(38, high);
        if (_second != 0) S.AddX(39, high);
    }
}
