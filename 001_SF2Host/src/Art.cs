using Godot;
using SF2.Core.Data.Graphics;

namespace SF2.Host;

/// <summary>
/// The pictures and materials the palette shader (res://palette.gdshader) draws: index pictures whose
/// red channel holds a palette index, and palette textures whose texel i is colour i.
/// </summary>
/// <remarks>
/// A palette texture holds two palette lines in one row: the map's line 0 (indices 0-15), then the
/// sprites' line 1 (indices 16-31). A sprite frame's colours are on line 1, so its index 0 stays 0 and
/// draws see-through under a material with <c>transparent_zero</c>.
/// </remarks>
public static class Art
{
    /// <summary>The first index of the sprites' palette line.</summary>
    const int SpriteLine = Palette.ColorCount;

    /// <summary>A sprite frame as an index picture on the sprites' palette line.</summary>
    public static ImageTexture SpriteFrame(IndexedImage frame)
    {
        var pixels = new byte[frame.Width * frame.Height];
        ReadOnlySpan<byte> source = frame.Pixels;
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = source[i] == 0 ? (byte)0 : (byte)(SpriteLine + source[i]);
        return ImageTexture.CreateFromImage(Image.CreateFromData(frame.Width, frame.Height, false, Image.Format.R8, pixels));
    }

    /// <summary>The palette texture of a map palette (line 0) and a sprite palette (line 1).</summary>
    public static ImageTexture PaletteTexture(Palette map, Palette sprites)
    {
        var image = Image.CreateEmpty(2 * Palette.ColorCount, 1, false, Image.Format.Rgba8);
        for (int i = 0; i < Palette.ColorCount; i++)
        {
            var (r, g, b) = map[i].ToRgb8();
            image.SetPixel(i, 0, Color.Color8(r, g, b));
            (r, g, b) = sprites[i].ToRgb8();
            image.SetPixel(SpriteLine + i, 0, Color.Color8(r, g, b));
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>A material that draws index pictures through <paramref name="palette"/>, index 0 see-through when asked.</summary>
    public static ShaderMaterial Material(Shader shader, Texture2D palette, bool transparentZero)
    {
        var material = new ShaderMaterial { Shader = shader };
        material.SetShaderParameter("palette", palette);
        material.SetShaderParameter("transparent_zero", transparentZero);
        return material;
    }
}
