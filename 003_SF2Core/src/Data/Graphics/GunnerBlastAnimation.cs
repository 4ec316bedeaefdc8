namespace SF2.Core.Data.Graphics;

/// <summary>
/// Spell animation of a missile that ends in a flashing, screen-shaking blast.
/// </summary>
public sealed class GunnerBlastAnimation(SpellStage stage) : SpellAnimation(stage)
{
    private const string Rows = "gunner.rows"; // [normal, mirrored] × S16 {xStep, yStep, startX, startY, blastX, blastY}
    private const string Graphics = "gunner.graphics"; // 2 pieces
    private const string BlastTable = "gunner.blast"; // 12-piece blast
    private const int Tileset = 17; // bazooka.bin
    private const int Pieces = 12;
    private const int MissileGraphic = 0x0520;
    private const int PaletteAndPriority = 0b11000000_00000000;
    private const int OutToWhite = 4;
    private const int InFromWhite = 3;

    private int _xStep, _yStep, _startX, _startY, _blastX, _blastY;
    private bool _blasting;

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var w in LoadTileset(Tileset)) yield return w;
        // Pieces is 12, which is also the byte length of one six-value row.
        var row = S.Mirrored ? Pieces : 0;
        _xStep = S.Tables.S16(Rows, row); _yStep = S.Tables.S16(Rows, row + 2);
        _startX = S.Tables.S16(Rows, row + 4); _startY = S.Tables.S16(Rows, row + 6);
        _blastX = S.Tables.S16(Rows, row + 8); _blastY = S.Tables.S16(Rows, row + 10);
        S.Construct(S.Tables.Piece(Graphics, S.Mirrored ? 1 : 0), 38);
        S.Allocate(1);
        S.Countdown = 285;
        S.State = 1; // flying only
        S.Toggle = 1; // starts at 1: flying ends when the countdown expires and the blast clears
        S.ReactionHold = true;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        if (!_blasting)
        {
            var slot = 0;
            S.AddWord(slot, 0, 1);
            var state = S.Word(slot, 1);
            if (state == 0)
            {
                Move();
                MissileTile();
                // The first flight runs up to frame 18, then pauses 38 updates.
                if (S.Word(slot, 0) >= 18)
                {
                    S.AddWord(slot, 1, 1);
                    S.SetWord(slot, 2, 38);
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
                Move();
                MissileTile();
                // The second flight lasts 14 frames.
                if (S.Word(slot, 0) < 15) return;
                S.SetWord(slot, 0, 1);
                S.SetWord(slot, 1, 0);
                S.SetWord(slot, 2, 1); // frame delay of the blast animation
                _blasting = true;
                S.Sound(93);
            }
        }
        else Blast();
    }

    private void Blast()
    {
        var slot = 0;
        var frame = S.Word(slot, 0);
        // A frame of zero means the blast is not active.
        if (frame == 0) return;
        S.AddWord(slot, 0, 1);
        frame++;

        // Frame 2 is the first blast update: fade to white, hide the missile and start a 4-step
        // shake.
        if (frame == 2)
        {
            S.FadeRequest = (OutToWhite, 15);
            S.Hide(38);
            S.ShakeCount = 4;
        }
        // Offsets -3, 3, 2, -2 sum to zero, so the background ends where it started. Count 4 is
        // applied in the same update it is set.
        S.BackgroundScroll += ShakeOffset(S.ShakeCount);
        if (S.ShakeCount > 0) S.ShakeCount--;

        // Before frame 32 the screen only shakes and nothing is drawn.
        if (frame < 32) return;
        if (frame == 32)
        {
            // The ally palette stays dimmed from frame 32 until frame 54, which also releases the
            // reaction.
            S.DimAllyPalette = true;
            S.FadeRequest = (InFromWhite, 15);
        }
        if (frame == 54)
        {
            S.DimAllyPalette = false;
            S.ReactionHold = false;
        }

        var anim = S.Word(slot, 1);
        // The animation cycles 0, 1, 2 every 6 updates. Word 2 starts at 1, so the first drawn
        // frame is already 1.
        S.AddWord(slot, 2, -1);
        if (S.Word(slot, 2) == 0)
        {
            S.SetWord(slot, 2, 6);
            anim = anim >= 2 ? 0 : anim + 1;
            S.SetWord(slot, 1, anim);
        }

        // Every second placement jumps the whole blast off-screen, so it flashes
        var offsetX = (frame & 1) != 0 ? _blastX : -127;
        var offsetY = (frame & 1) != 0 ? _blastY : -127;
        S.ConstructComplex(BlastTable, 0, Pieces, 38, offsetX, offsetY);
        // Each animation frame's tiles lie 72 tiles further on
        for (var i = 0; i < Pieces; i++) S.AddTile(38 + i, 72 * anim);

        // Toggle drops to zero only when the countdown has run out.
        if (S.Countdown == 0) S.Toggle = 0; // the blast ends with the countdown
    }

    // Background shake offset for each remaining shake count
    private int ShakeOffset(int count) => count switch { 4 => -3, 3 => 3, 2 => 2, 1 => -2, _ => 0 };

    private void Move()
    {
        S.AddX(38, Step(3, _xStep));
        S.AddY(38, Step(4, _yStep));
    }

    private int Step(int word, int step)
    {
        var accum = step + S.Word(0, word);
        int high;
        int low;
        if (accum >= 0) { low = accum & 0xFF; high = accum >> 8; }
        else { low = -(-accum & 0xFF); high = -(-accum >> 8); }
        S.SetWord(0, word, low);
        return high;
    }

    // The missile alternates its frame; otherwise every fourth frame it sets the 0x0800 flag
    private void MissileTile()
    {
        // 0xC520 is PaletteAndPriority (0xC000) together with MissileGraphic (0x0520).
        var tile = 0xC520;
        // Frames 2, 3, 6, 7 and so on use the alternate tile; frames 4, 5, 12, 13 and so on set
        // 0x0800 instead.
        if ((S.Word(0, 0) & 2) != 0) tile += 4;
        else if ((S.Word(0, 0) & 4) != 0) tile |= 0x0800;
        S.SetTile(38, tile);
    }
}
