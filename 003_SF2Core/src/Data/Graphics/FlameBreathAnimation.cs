/*
 * Fans fireballs from the foe's mouth, one per slot on sprites 38 to 62, with word 0 as age and
 * word 1 as facing. Setup picks the fan's end angles by mirroring, sets the lifetime from the
 * variation and seeds the first turret at the near angle. At age 2 a turret builds its mouth
 * piece. Afterwards it moves three times the sine-table step for its facing, spawns the next
 * turret at age 6, and is cleared once its age reaches the lifetime. Particles shift while any
 * turret lives.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// The foe's fire breath: fireballs fanned out between two angles from the foe's mouth.
/// A mirrored enemy spits from a different mouth piece.
/// </summary>
public sealed class FlameBreathAnimation : SpellAnimation
{
    private const string Graphics = "flame.graphics";
    private const string Frames = "flame.frames";
    private const int TilesetFlame = 1;

    private const int Cerberus = 14;
    private const int Hydra = 19;
    private const int Wyvern = 26;

    // The angle the fan starts at, and the one where it turns back.
    private int _near;
    private int _far;
    private int _lifetime;

    public FlameBreathAnimation(SpellStage stage) : base(stage) { }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var wrote in LoadTileset(TilesetFlame))
            yield return wrote;

        _near = S.Mirrored ? 192 : 64;
        _far = S.Mirrored ? 0 : 128;
        // Variation 3, for example, gives a lifetime of 44 + 6 = 50 ticks.
        _lifetime = 44 + 2 * (S.VariationByte & 0b111);

        var counter = S.Allocate(1);
        S.SetWord(counter, 1, _near);
        S.Countdown = 285;
        S.State = 1;
        S.Toggle = 1;
        S.ReactionHold = true;

        StorePalette(SpellTint.Red);
    }

    public override void Update()
    {
        for (var slot = 0; slot < 25; slot++)
        {
            var turret = slot;
            var sprite = 38 + slot;
            var counter = S.Word(turret, 0);

            if (counter != 0)
            {
                counter++;
                S.SetWord(turret, 0, counter);

                if (counter == 2)
                {
                    S.Construct(
                        S.Tables.Piece(Graphics, Mouth()),
                        sprite);
                    S.Sound(92);
                }
                else
                {
                    var facing = S.Word(turret, 1) & 0xff;
                    var (yStep, xStep) = SpellSine.At(S.Tables, facing);

                    S.AddX(sprite, S.Step(turret, 2, xStep * 3L));
                    S.AddY(sprite, S.Step(turret, 3, yStep * 3L));

                    if (counter == 6)
                    {
                        Spawn(turret, facing);
                    }
                    else if (counter >= _lifetime)
                    {
                        S.SetWord(turret, 0, 0);
                        S.Clear(sprite);
                        S.ReactionHold = false;
                        S.Toggle--;
                    }
                }
            }

            // The age is read again because the turret may have just been cleared. Bit 11 of its
            // tile then follows bit 2 of the age, flipping every four ticks.
            counter = S.Word(turret, 0);

            S.SetFrame(Frames, 0, 5, sprite, counter);

            var tile = S.Tile(sprite);

            S.SetTile(sprite, (counter & 0b100) != 0 ? tile | 0x800 : tile & ~0x800);
        }

        if (S.Toggle == 0)
        {
            return;
        }

        S.ShiftParticles();
    }

    private int Mouth()
    {
        if (!S.Mirrored)
        {
            return 0;
        }

        return S.EnemySprite switch
        {
            Cerberus => 1,
            Hydra => 2,
            Wyvern => 3,
            _ => 4,
        };
    }

    private void Spawn(int turret, int angle)
    {
        if (S.Countdown == 0)
        {
            return;
        }

        var mirrored = S.Byte(turret, 8) != 0;
        // Each spawn steps the angle four units and rounds down to a multiple of 4, turning at the
        // ends. Unmirrored, with byte 8 clear, it runs 64, 68 up to 128, sets byte 8, then runs
        // back down to 64. Mirrored, it runs from 192 up to 252 and then wraps to 0, since 256 &
        // 0xfc is 0.
        var offset = mirrored ? (angle - 4) & 0xfc : (angle + 4) & 0xfc;

        // The fan turns back at either end.
        if (!mirrored && offset == _far)
        {
            mirrored = true;
        }
        else if (mirrored && offset == _near)
        {
            mirrored = false;
        }

        var spawned = S.Allocate(1);

        if (spawned == -1)
        {
            return;
        }

        S.SetWord(spawned, 1, offset);
        S.SetByte(spawned, 8, mirrored ? 1 : 0);
        S.Toggle++;
    }
}
