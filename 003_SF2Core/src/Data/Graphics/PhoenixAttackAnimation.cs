/*
 * Plays Phoenix Attack in one of two modes chosen by VariationByte bit 0. When the bit is set, up
 * to three sound waves travel left, each on its own slot and sprite, and a new one starts when the
 * previous reaches step 12. When it is clear, slot 0 shows a wedge, then a two-piece cyclone
 * circling a fixed centre. Toggle counts the active waves in wave mode and is cleared after 34
 * frames in cyclone mode.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Phoenix Attack: depending on a variation bit, either a stream of up to
/// three sound waves travelling sideways, or a wedge followed by a spinning
/// two-piece cyclone.
/// </summary>
public sealed class PhoenixAttackAnimation : BeamAnimation
{
    private const string SoundWave = "phoenix.soundWave";
    private const string Frames = "phoenix.frames";
    private const string Wedge = "phoenix.wedge";
    private const string Cyclone = "phoenix.cyclone";

    private const int TilesetSoundWaves = 20;
    private const int TilesetBlast = 15;
    private const int Waves = 3;
    private const int SpinScale = 12288;
    private const int FirstSprite = 38;

    public PhoenixAttackAnimation(SpellStage stage) : base(stage) { }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var wait in LoadTileset(((S.VariationByte & 1) != 0) ? TilesetSoundWaves : TilesetBlast)) yield return wait;

        int slot = S.Allocate(1);
        // 0xD0 is the cyclone's starting angle, which Spin lowers by 2 each frame.
        S.SetWord(slot, 2, 0xD0);
        S.Countdown = 100;
        S.State = 1;
        S.Toggle = 1;
        S.ReactionHold = true;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        if ((S.VariationByte & 1) == 0) Spin();
        else for (int i = 0; i < Waves; i++) Wave(i, FirstSprite + i);
    }

    private void Wave(int slot, int sprite)
    {
        if (S.Word(slot, 0) == 0) return;
        // Step 2 is the first frame after activation, when the wave's piece is built.
        int step = S.Word(slot, 0) + 1;
        S.SetWord(slot, 0, step);

        if (step == 2)
        {
            S.Construct(S.Tables.Piece(SoundWave, 0), sprite);
            S.Sound(104);
        }

        S.AddX(sprite, -3);
        S.SetFrame(Frames, 0, 3, sprite, step);

        if (step == 12)
        {
            // A new wave is started only while Countdown is nonzero and fewer than three are
            // active.
            if (S.Countdown == 0 || S.Toggle >= Waves) return;
            S.Allocate(1);
            S.Toggle++;
        }
        else if (step >= 26)
        {
            // At step 26 the wave retires and frees one Toggle count.
            S.SetWord(slot, 0, 0);
            S.Hide(sprite);
            S.SetX(sprite, 1);
            S.Toggle--;
            S.ReactionHold = false;
        }
    }

    private void Spin()
    {
        int age = S.Word(0, 0);
        if (age != 0)
        {
            int next = age + 1;
            S.SetWord(0, 0, next);
            int phase = S.Word(0, 1);

            // Word 1 is the phase: 0 builds the wedge, 1 waits until frame 4 to build the cyclone
            // at sprites 39 and 40, and 2 spins it.
            if (phase == 0)
            {
                S.Construct(S.Tables.Piece(Wedge, 0), FirstSprite);
                S.SetWord(0, 1, 1);
            }
            else if (phase == 1)
            {
                if (next >= 4)
                {
                    S.ConstructComplex(Cyclone, 0, 2, FirstSprite + 1, 0, 0);
                    S.Sound(110);
                    S.SetWord(0, 1, 2);
                }
            }
            else
            {
                if (next == 6)
                {
                    // At frame 6 the wedge is removed by zeroing its size and tile and parking it.
                    S.Hide(FirstSprite);
                    S.SetSize(FirstSprite, 0);
                    S.SetTile(FirstSprite, 0);
                    S.SetX(FirstSprite, 1);
                }

                int angle = (S.Word(0, 2) - 2) & 0xFF;
                S.SetWord(0, 2, angle);
                var (cos, sin) = SpellSine.At(S.Tables, angle);

                // Both offsets are scaled by 6144 / 32768, that is 3/16; the halves share X around
                // 216 and sit 32 pixels apart in Y, at 164 and 196.
                int sinScaled = (sin * 6144) >> 15;
                int cosScaled = (cos * 6144) >> 15;
                S.SetX(FirstSprite + 1, sinScaled + 216);
                S.SetX(FirstSprite + 2, sinScaled + 216);
                S.SetY(FirstSprite + 1, cosScaled + 164);
                S.SetY(FirstSprite + 2, cosScaled + 196);

                if ((next & 1) == 0)
                {
                    // On even frames the wind frame cycles 0, 1, 2, moving each half's tile by 32
                    // per frame.
                    int wind = (S.Word(0, 3) + 1) % 3;
                    S.SetWord(0, 3, wind);
                    S.SetTile(FirstSprite + 1, SpellTile(44) + wind * 32 | PaletteAndPriority);
                    S.SetTile(FirstSprite + 2, SpellTile(60) + wind * 32 | PaletteAndPriority);
                }
            }
        }

        // This check runs even when the slot is idle, so Toggle is cleared once the frame count
        // reaches 34.
        if (S.Word(0, 0) >= 34) S.Toggle = 0;
    }
}
