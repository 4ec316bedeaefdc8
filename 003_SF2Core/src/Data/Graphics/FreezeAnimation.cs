/*
 * Freeze spell animation: Setup plays the cast sound and flash, loads the freeze tileset and reads
 * its motion parameters from table rows picked by mirroring and Variation, then Update runs once
 * per frame. Each shard slot carries its state in slot words: word 0 is an age counter (zero means
 * inactive), word 1 packs the phase in its high byte and an angle in its low byte, word 2 a
 * radius, words 3 and 4 step values and word 5 the Y position. S.Toggle counts live parts; slots
 * decrement it when they finish, and ReactionHold is released when a shard completes.
 */
namespace SF2.Core.Data.Graphics;

public sealed class FreezeAnimation : SpellAnimation
{
    private const string Rows = "freeze.rows";
    private const string TileSets = "freeze.tileSets";
    private const string Shards = "freeze.shards";
    private const string PulseTable = "freeze.pulse";

    private const int TilesetFreeze = 11;
    private const int FlashColor = 0x0E22;
    private const int PaletteAndPriority = 0xC000;
    private const int ShardCount = 24;
    private const int BlockTile = 0x570;
    private const int BlockSize = 2;

    private int _x, _angle, _speed, _speedStep;
    private int _angleStep, _angleStep2, _orbitX, _chunkSize, _chunkTile, _shards;
    private int _frame;
    private int _tinkle = 1;

    public FreezeAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        S.Sound(0x4D);
        foreach (bool wait in CastFlash(FlashColor)) yield return wait;
        S.ClearSlots();
        foreach (bool wait in LoadTileset(TilesetFreeze)) yield return wait;

        // Rows are 12 bytes per variation, and mirrored rows start four rows in; e.g. mirrored
        // with Variation 2 gives 48 + 24 = 72.
        int row = (S.Mirrored ? 4 * 12 : 0) + 12 * Variation;
        _x = S.Tables.U16(Rows, row + 0);
        _angle = S.Tables.U8(Rows, row + 3);
        _speed = S.Tables.U16(Rows, row + 4);
        _speedStep = S.Tables.U16(Rows, row + 6);
        _angleStep = S.Tables.S8(Rows, row + 8);
        _angleStep2 = S.Tables.S8(Rows, row + 9);
        _orbitX = S.Tables.U16(Rows, row + 10);

        // Only the high byte of the word is the sprite size.
        _chunkSize = S.Tables.U16(TileSets, 4 * Variation + 0) >> 8;
        _chunkTile = S.Tables.U16(TileSets, 4 * Variation + 2);
        // Each variation owns 42 entries of the shard frame table.
        _shards = 42 * Variation;

        int parts = 1;
        // Bit 2 of the variation byte adds the block part, which takes slot 0 and sprite 38 and
        // pushes the shards one slot and one sprite along.
        if ((S.VariationByte & 4) != 0)
        {
            S.Allocate(20);
            S.SetValue(38, 2);
            parts++;
        }
        S.Allocate(1);
        S.Countdown = -1;
        S.State = 1;
        S.Toggle = parts;
        S.ReactionHold = true;
        StorePalette(SpellTint.Greyscale);
    }

    public override void Update()
    {
        int start = 0;
        int sprite = 38;
        if ((S.VariationByte & 4) != 0)
        {
            Block();
            start = 1;
            sprite += 1;
        }

        // Frame parity alternates from shard to shard and flips each frame, so every shard is
        // drawn on alternate frames.
        _frame = (_frame + 1) & 0xFF;
        int frame = _frame;
        for (int i = 0; i < ShardCount; i++)
        {
            int slot = start + i;
            int index = sprite + i;
            Shard(slot, index);
            bool visible = (frame & 1) != 0;
            frame ^= 1;
            if (visible) S.SetY(index, S.Word(slot, 5)); else S.Hide(index);
            S.SetFrame(Shards, _shards, 7, index, S.Word(slot, 0));
        }

        // _tinkle starts at 1, so the first Update plays the sound, and it is then reloaded to
        // S.Random(14) plus 10 frames.
        _tinkle = (_tinkle - 1) & 0xFF;
        if (_tinkle == 0)
        {
            _tinkle = S.Random(14) + 10;
            S.Sound(0x78);
        }
        S.Pulse(PulseTable);
    }

    private void Block()
    {
        int slot = 0;
        int sprite = 38;
        if (S.Word(slot, 0) == 0) return;

        // When the countdown reaches zero the block stops and counts itself out of Toggle.
        if (S.Countdown == 0)
        {
            S.SetWord(slot, 0, 0);
            S.SetWord(slot, 1, 0);
            S.Toggle--;
            return;
        }

        S.AddWord(slot, 0, -1);
        // Word 0 is reloaded to 2, so the block advances one phase every second frame.
        if (S.Word(slot, 0) != 0) return;
        S.SetWord(slot, 0, 2);
        int phase = S.Word(slot, 1);
        // Phase 0 places the block at a random spot, phases 1 and 2 swap its tile (+3 on odd
        // phases), and phase 3 hides it and restarts at 0.
        if (phase == 0)
        {
            int y = (S.Mirrored ? 0xD8 : 0xC8) + S.Random(0x30);
            int x = (S.Mirrored ? 0x120 : 0xB8) + S.Random(0x30);
            S.SetY(sprite, y);
            S.SetSize(sprite, BlockSize);
            S.SetTile(sprite, PaletteAndPriority + BlockTile);
            S.SetX(sprite, x);
            S.SetWord(slot, 1, 1);
        }
        else if (phase < 3)
        {
            S.SetTile(sprite, PaletteAndPriority + BlockTile + ((phase & 1) != 0 ? 3 : 0));
            S.SetWord(slot, 1, phase + 1);
        }
        else
        {
            S.Hide(sprite);
            S.SetSize(sprite, 0);
            S.SetTile(sprite, 0);
            S.SetX(sprite, 1);
            S.SetWord(slot, 1, 0);
        }
    }

    private void Shard(int slot, int sprite)
    {
        if (S.Word(slot, 0) == 0) return;
        S.AddWord(slot, 0, 1);
        switch (S.Word(slot, 1) >> 8)
        {
            case 0:
                S.SetWord(slot, 5, S.Random(0x28) + (S.Mirrored ? 0x9C : 0x8C));
                S.SetValue(sprite, S.Mirrored ? 2 : 1);
                S.SetY(sprite, S.Word(slot, 5));
                S.SetSize(sprite, _chunkSize);
                S.SetTile(sprite, _chunkTile);
                S.SetX(sprite, _x + S.Random(8));
                S.SetWord(slot, 1, 0x100 | _angle);
                S.SetWord(slot, 2, _speed);
                S.SetWord(slot, 3, 0);
                S.SetWord(slot, 4, 0);
                break;
            case 1:
                // Phase 1 lasts until age 28, turning the angle by _angleStep each frame with wrap
                // at 256.
                if (S.Word(slot, 0) < 28)
                {
                    int a = ((S.Word(slot, 1) & 0xFF) + _angleStep) & 0xFF;
                    S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF00) | a);
                    var (sin, cos) = SpellSine.At(S.Tables, a);
                    S.AddX(sprite, S.Step(slot, 3, cos * 8L));
                    S.SetWord(slot, 5, S.Word(slot, 5) + S.Step(slot, 4, sin * 8L));
                    // At age 4 each shard spawns one more shard slot while the countdown runs, if
                    // allocation succeeds.
                    if (S.Word(slot, 0) == 4 && S.Countdown != 0 && S.Allocate(1) != -1) S.Toggle++;
                }
                else
                {
                    S.SetWord(slot, 1, 0x200 | S.Random(0x100));
                    S.SetWord(slot, 3, 0);
                    S.SetWord(slot, 4, S.Y(sprite) + 8);
                }
                break;
            default:
                // Phase 2 orbits around _orbitX with a radius growing by _speedStep each frame,
                // while the base Y in word 4 drops by 8.
                int angle = ((S.Word(slot, 1) & 0xFF) + _angleStep2) & 0xFF;
                S.SetWord(slot, 1, (S.Word(slot, 1) & 0xFF00) | angle);
                var (dx, dy) = Swirl(S.Word(slot, 2), angle);
                S.SetX(sprite, _orbitX + dx);
                S.AddWord(slot, 4, -8);
                S.SetWord(slot, 5, S.Word(slot, 4) + dy);
                S.SetValue(sprite, angle < 128 ? 0 : 2);
                S.AddWord(slot, 2, _speedStep);
                // At age 46 the slot is freed and reset.
                if (S.Word(slot, 0) < 46) return;
                S.SetWord(slot, 0, 0);
                S.SetWord(slot, 1, 0);
                S.Hide(sprite);
                S.SetSize(sprite, 0);
                S.SetTile(sprite, 0);
                S.SetX(sprite, 1);
                S.Toggle--;
                S.ReactionHold = false;
                break;
        }
    }

    private (int, int) Swirl(int speed, int angle)
    {
        var (s, c) = SpellSine.At(S.Tables, angle);
        // Horizontal radius is speed/2 and vertical speed/8, an ellipse four times wider than
        // tall; e.g. speed 64 and sine and cosine of 16384 give (16384·32>>15, 16384·8>>15) = (16,
        // 4).
        return (c * (speed / 2) >> 15, s * (speed / 8) >> 15);
    }
}
