/*
 * Holds decoded battlescene pieces: SceneImage keeps an RGB888 picture as one flat byte array,
 * three bytes per pixel in row-major order, and BattlesceneGraphics gathers the resolved sprites,
 * palettes and layouts a renderer draws with.
 */
using System;

namespace SF2.Core.Data.Graphics;

/// <summary>An RGB888 image.</summary>
public sealed class SceneImage
{
    public int Width { get; }
    public int Height { get; }
    public ReadOnlySpan<byte> Rgb => _rgb;
    private readonly byte[] _rgb;

    public SceneImage(int width, int height, byte[] rgb)
    {
        (Width, Height, _rgb) = (width, height, rgb);
    }

    public (byte R, byte G, byte B) this[int x, int y]
    {
        get
        {
            // Each row holds Width pixels of three bytes; for Width 4, pixel (2,1) starts at
            // 3*(1*4+2) = 18.
            int a = 3 * (y * Width + x);
            return (_rgb[a], _rgb[a + 1], _rgb[a + 2]);
        }
    }
}

/// <summary>Everything a renderer draws a battlescene with.</summary>
public sealed record BattlesceneGraphics(
    BattlesceneBackground Background,
    BattlesceneGround? Ground,
    BattleSprite Ally,
    int AllyPalette,
    (WeaponSprite Sprite, WeaponPalette Pinned, WeaponIdlePose Posed)? Weapon,
    BattleSprite Enemy,
    int EnemyPalette,
    BattlesceneLayouts Layouts)
{
    public bool AllyStatic { get; init; }
    public bool EnemyStatic { get; init; }
}
