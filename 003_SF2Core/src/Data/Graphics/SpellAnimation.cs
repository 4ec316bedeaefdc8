namespace SF2.Core.Data.Graphics;

/// <summary>
/// A frame-counted spell animation coroutine. Each yielded value stands for
/// one presented frame.
/// </summary>
public abstract class SpellAnimation
{
    protected SpellStage S { get; }
    /// <summary>
    /// Create stores the bits 5-6 variation plus one in the low three bits, so this returns 0 to 3.
    /// The 0x80 other-side flag is masked off.
    /// </summary>
    protected int Variation => (S.VariationByte & 7) - 1;

    protected SpellAnimation(SpellStage stage)
    {
        S = stage;
    }

    public abstract IEnumerable<bool> Setup();
    public abstract void Update();

    /// <summary>
    /// The flash runs four cycles of 4 lit and 3 dark frames, 28 frames in all, and always ends
    /// with Flash cleared.
    /// </summary>
    protected IEnumerable<bool> CastFlash(int word)
    {
        // The mask keeps bits 1-3 of each of the three colour nibbles, the bits a CRAM colour
        // uses.
        MdColor color = new((ushort)(word & 0xEEE));
        for (int i = 0; i < 4; i++)
        {
            S.Flash = color;
            for (int f = 0; f < 4; f++)
            {
                yield return true;
            }

            S.Flash = null;
            for (int f = 0; f < 3; f++)
            {
                yield return true;
            }
        }
    }

    /// <summary>Load_8Lines_of_animation_tiles: tiles at VRAM $520.</summary>
    protected IEnumerable<bool> LoadTileset(int index)
    {
        S.Tileset = S.Tilesets(index);
        // 41 × 32 = 1312 = $520, the byte address of tile 41. The load then occupies 11 frames.
        S.TilesetFirstTile = 41 * 32;
        for (int f = 0; f < 11; f++)
        {
            yield return true;
        }
    }

    /// <summary>Load_Invocation_tileset: tiles at VRAM $780.</summary>
    protected IEnumerable<bool> LoadInvocationTileset(int index)
    {
        S.Tileset = S.Tilesets(index);
        // 60 × 32 = 1920 = $780.
        S.TilesetFirstTile = 60 * 32;
        for (int f = 0; f < 11; f++)
        {
            yield return true;
        }
    }

    /// <summary>
    /// A zero or negative count yields no frames.
    /// </summary>
    protected static IEnumerable<bool> Wait(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            yield return true;
        }
    }


    /// <summary>
    /// Stores the tint while the toggle counter is non-zero.
    /// </summary>
    protected void StorePalette(SpellTint tint)
    {
        // While Toggle is zero, the previous Tint stays in place.
        if (S.Toggle != 0) S.Tint = tint;
    }
}
