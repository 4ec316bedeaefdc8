/*
 * Plays the Bolt spell. Setup reads how many strike columns and orbs the variation has and gives
 * each its own slot, strikes first, then orbs. Strikes steps each column through a 12-frame
 * sequence of two flashes with pauses in between, and Orbs cycles tile bits on each orb sprite.
 * Each strike owns five sprites from 38 + 5 × i, with the orbs after all the strikes. Toggle
 * counts the active strikes, and Update stops orbs, sliding and pulsing once it reaches zero.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Bolt: columns of lightning strikes drawn at random positions and repeated
/// after random pauses with a screen shake, plus colour-cycling orbs.
/// </summary>
public sealed class BoltAnimation : SpellAnimation
{
    private const string Variations = "bolt.variations";
    private const string OrbPieces = "bolt.orbs";
    private const string StrikesA = "bolt.strikesA";
    private const string StrikesB = "bolt.strikesB";
    private const string PulseTable = "bolt.pulse";

    private const int TilesetBolt = 4;
    private const int FlashColor = 0x0ECA;
    private const int PaletteAndPriority = 0xC000;
    private const int PiecesPerStrike = 5;
    private const int StrikeFrames = 12;

    private const int OrbTile = 1459;

    private int _strikes, _orbs, _x;

    public BoltAnimation(SpellStage stage) : base(stage) { }

    public override IEnumerable<bool> Setup()
    {
        S.Sound(77);
        foreach (var wait in CastFlash(FlashColor)) yield return wait;

        S.ClearSlots();
        foreach (var wait in LoadTileset(TilesetBolt)) yield return wait;

        // Each variation row is 4 bytes: the strike count then the orb count.
        int row = 4 * Variation;
        _strikes = S.Tables.U16(Variations, row);
        _orbs = S.Tables.U16(Variations, row + 2);
        _x = S.Mirrored ? 144 : 16;

        for (int i = 0; i < _strikes; i++)
        {
            int slot = S.Allocate(1);
            // Word 2 is each strike's tick countdown; a random start staggers the columns.
            S.SetWord(slot, 2, S.Random.Invoke(32) + 1);
        }

        for (int i = 0; i < _orbs; i++)
        {
            int slot = S.Allocate(1);
            S.SetWord(slot, 1, S.Random.Invoke(8));
            // Mirrored casts use orb pieces 4 and up.
            S.Construct(S.Tables.Piece(OrbPieces, (S.Mirrored ? 4 : 0) + i), 38 + 5 * _strikes + i);
        }

        S.Countdown = -1;
        S.State = 1;
        S.Toggle = _strikes;
        S.ReactionHold = true;
        StorePalette(SpellTint.Dark);
    }

    public override void Update()
    {
        Strikes();
        if (S.Toggle == 0) return;

        Orbs();
        S.SlideBackground();
        S.Pulse(PulseTable);
    }

    private void Strikes()
    {
        for (int i = 0; i < _strikes; i++)
        {
            int slot = i, firstSprite = 38 + 5 * i;
            if (S.Word(slot, 0) == 0) continue;
            S.AddWord(slot, 0, 1);

            // Ticks wrap in 16 bits, and work is done only on the tick the countdown reaches zero.
            int tick = (S.Word(slot, 2) - 1) & 0xFFFF;
            S.SetWord(slot, 2, tick);
            if (tick != 0) continue;

            int frame = S.Word(slot, 1);
            // Frames 0 to 5 draw the first flash, picking a new position at frame 0, 2 ticks
            // apart.
            if (frame < 6)
            {
                if (frame == 0) Place(slot);
                if (frame == 2) S.Sound(119);
                Draw(slot, firstSprite, frame);
                S.SetWord(slot, 1, frame + 1);
                S.SetWord(slot, 2, 2);
            }
            else if (frame == 6)
            {
                // Frame 6 hides the bolt and waits a pause scaled by the variation's low bits
                // before the second flash.
                Hide(firstSprite);
                S.ReactionHold = false;
                S.SetWord(slot, 1, 7);
                S.SetWord(slot, 2, S.Random.Invoke(2 * (S.VariationByte & 7)) + 2);
            }
            else if (frame < StrikeFrames)
            {
                if (frame == 7) Place(slot);
                if (frame == 7) S.Sound(119);
                // Frames 7 to 11 draw table frames 6 to 10, from a fresh random position chosen at
                // frame 7.
                Draw(slot, firstSprite, frame - 1);
                S.SetWord(slot, 1, frame + 1);
                S.SetWord(slot, 2, 2);
            }
            else
            {
                // At frame 12 the column either retires, when Countdown is zero, or restarts from
                // frame 0 after a longer pause with a screen shake.
                Hide(firstSprite);
                if (S.Countdown == 0)
                {
                    S.SetWord(slot, 0, 0);
                    S.Toggle--;
                }
                else
                {
                    S.SetWord(slot, 1, 0);
                    S.SetWord(slot, 2, S.Random.Invoke(4 * (S.VariationByte & 7)) + 2);
                    S.StartShake();
                }
            }
        }
    }

    private void Orbs()
    {
        for (int i = 0; i < _orbs; i++)
        {
            int slot = _strikes + i, sprite = 38 + 5 * _strikes + i;
            if (S.Word(slot, 0) == 0) continue;
            S.AddWord(slot, 0, 1);

            // The phase cycles 0 to 7, and its three bits map to tile bit 0x800, tile +16 and tile
            // bit 0x1000; for example, phase 5 sets 0x800 and 0x1000 on tile 1459.
            int phase = (S.Word(slot, 1) + 1) & 7;
            S.SetWord(slot, 1, phase);
            int tile = OrbTile + PaletteAndPriority;
            if ((phase & 1) != 0) tile |= 0x800;
            if ((phase & 2) != 0) tile += 16;
            if ((phase & 4) != 0) tile |= 0x1000;
            S.SetTile(sprite, tile);
        }
    }

    private void Place(int slot)
    {
        // Word 3 is the strike's X, a random spread added to the side-dependent base _x; the high
        // byte of word 4 selects StrikesB when nonzero.
        S.SetWord(slot, 3, S.Random.Invoke(96) + _x);
        int variant = S.Random.Invoke(2);
        S.SetWord(slot, 4, variant << 8);
    }

    private void Draw(int slot, int sprite, int frame)
    {
        string table = (S.Word(slot, 4) & 0xFF00) != 0 ? StrikesB : StrikesA;
        // Each table frame is 5 pieces, so frame f starts at piece 5 × f; mirrored strikes are
        // drawn 8 pixels lower.
        S.ConstructComplex(table, 5 * frame, 5, sprite, S.Word(slot, 3), S.Mirrored ? 8 : 0);
    }

    /// <summary>
    /// Moves all five pieces of a strike to X 1, Y 1.
    /// </summary>
    private void Hide(int sprite)
    {
        for (int a = 0; a < PiecesPerStrike; a++)
        {
            S.SetY(sprite + a, 1);
            S.SetX(sprite + a, 1);
        }
    }
}
