/*
 * Fires up to eight shells, one per slot 0 to 7, drawn on sprites 38 to 45, and each runs its own
 * four-state sequence in word 1 of its slot. A shell is built with a random vertical jitter, flies
 * a first pass, waits, then flies a second pass from the table's start point before it is cleared.
 * Each flying shell starts the next one at its frame 3. Toggle counts the live shells, rising on
 * each successful allocation and falling as each shell finishes. Movement uses the 8.8 fixed-point
 * step, with fractions kept in words 3 and 4.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Spell animation of up to eight cannon shells fired one after another.
/// </summary>
public sealed class CannonFireAnimation(SpellStage stage) : SpellAnimation(stage)
{
    private const string Rows = "cannon.rows"; // [Left, Right] × 4 × S16 {xStep, yStep, startX, startY}
    private const string Graphics = "cannon.graphics"; // 2 single pieces
    private const int Tileset = 18; // weap_cnn.bin
    private const int Shells = 8;

    private int _xStep, _yStep, _startX, _startY;

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var w in LoadTileset(Tileset)) yield return w;
        // Rows are 8 bytes of four S16 values, and the mirrored row follows the normal one.
        var row = S.Mirrored ? 8 : 0;
        _xStep = S.Tables.S16(Rows, row); _yStep = S.Tables.S16(Rows, row + 2);
        _startX = S.Tables.S16(Rows, row + 4); _startY = S.Tables.S16(Rows, row + 6);
        // Only the first shell is allocated here; the rest come from Update, which is why Toggle
        // starts at 1.
        S.Allocate(1);
        S.Countdown = 285;
        S.State = 1; // flying only — no split or impact phase
        S.Toggle = 1; // starts at 1: flying ends when the countdown expires and all shells landed
        S.ReactionHold = true;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        int shell = 0;
        while (shell < Shells)
        {
            var slot = shell;
            var sprite = 38 + shell;
            // A zero frame word means this slot is idle, so it is skipped.
            if (S.Word(slot, 0) == 0) { shell++; continue; }

            var state = S.Word(slot, 1);
            if (state == 0)
            {
                // State 0 does not advance the frame counter. It builds the shell once and primes
                // the 4-frame tile timer in word 2.
                S.Construct(S.Tables.Piece(Graphics, S.Mirrored ? 1 : 0), sprite);
                S.AddY(sprite, S.Random.Invoke(16) - 8); // -8..7
                S.SetWord(slot, 1, 1);
                S.SetWord(slot, 2, 4);
            }
            else if (state == 1)
            {
                S.AddWord(slot, 0, 1);
                Move(slot, sprite);
                ToggleFrame(slot, sprite);
                // Frame 3: cascade the next shell
                if (S.Word(slot, 0) == 3 && S.Toggle < Shells && S.Allocate(1) >= 0) S.Toggle++;
                if (S.Word(slot, 0) >= 19)
                {
                    S.SetWord(slot, 0, 1);
                    S.AddWord(slot, 1, 1);
                }
            }
            else if (state == 2)
            {
                S.AddWord(slot, 0, 1);
                // State 2 is a wait: the shell stays put until its frame counter reaches 32.
                if (S.Word(slot, 0) < 32) { shell++; continue; }
                S.SetX(sprite, _startX);
                S.SetY(sprite, S.Random.Invoke(16) - 8 + _startY);
                S.SetWord(slot, 0, 1);
                S.AddWord(slot, 1, 1);
                // The fraction words are cleared so the second pass starts on whole pixels.
                S.SetWord(slot, 3, 0);
                S.SetWord(slot, 4, 0);
            }
            else
            {
                S.AddWord(slot, 0, 1);
                Move(slot, sprite);
                ToggleFrame(slot, sprite);
                if (S.Word(slot, 0) >= 16)
                {
                    S.Clear(sprite);
                    // Zeroing the frame word makes the slot idle, and Toggle drops by one for the
                    // finished shell.
                    S.SetWord(slot, 0, 0);
                    S.ReactionHold = false;
                    S.Toggle--;
                }
            }
            shell++;
        }
    }

    private void Move(int slot, int sprite)
    {
        S.AddX(sprite, Step(slot, 3, _xStep));
        S.AddY(sprite, Step(slot, 4, _yStep));
    }

    private int Step(int slot, int word, int step)
    {
        var accum = step + S.Word(slot, word);
        int high;
        int low;
        // Fractions truncate toward zero on both signs: accum 384 moves 1 pixel and keeps 128,
        // while accum -384 moves -1 and keeps -128.
        if (accum >= 0) { low = accum & 0xFF; high = accum >> 8; }
        else { low = -(-accum & 0xFF); high = -(-accum >> 8); }
        S.SetWord(slot, word, low);
        return high;
    }

    // Every 4 frames the shell swaps its tile (tile ^ 4)
    private void ToggleFrame(int slot, int sprite)
    {
        S.AddWord(slot, 2, -1);
        if (S.Word(slot, 2) != 0) return;
        S.SetWord(slot, 2, 4);
        S.SetTile(sprite, S.Tile(sprite) ^ 4);
    }
}
