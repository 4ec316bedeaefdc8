using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>The title screen's graphics: the painted star field and logo, the font
/// patterns and the star sprites.</summary>
/// <param name="Tiles">The two arrangements' burst of tiles, in upload order: the
/// title graphics at <see cref="TitleFirstTile"/>, the font patterns at
/// <see cref="FontFirstTile"/>.</param>
/// <param name="Plane">The 32×28 field arrangement's cells, row-major from the
/// screen origin.</param>
/// <param name="Sprites">The field's logo-star sprites.</param>
/// <param name="Palettes">The screen's palettes.</param>
public sealed record TitleScreenGraphics(
    TileSet Tiles, ImmutableArray<MapTile> Plane,
    ImmutableArray<TitleSprite> Sprites, ImmutableArray<Palette> Palettes)
{
    /// <summary>Both title arrangements' width and height, in tiles.</summary>
    public const int Width = 32, Height = 28;
    /// <summary>The title pattern's first VRAM tile.</summary>
    public const int TitleFirstTile = 256;
    /// <summary>The font's first VRAM tile.</summary>
    public const int FontFirstTile = 0x580;
    /// <summary>The VRAM tiles both arrangements upload.</summary>
    public const int VramTiles = 0x600;
    /// <summary>The row whose tiles blink.</summary>
    public const int BlinkRow = 18;
    /// <summary>The blink's period in frames, and its hidden part (the pattern is
    /// shown for the rest).</summary>
    public const int BlinkPeriod = 30, BlinkHiddenFrames = 10;
    /// <summary>The star sprites' first row.</summary>
    public const int SpriteFirstRow = 32;

    /// <summary>Whether the blinking tiles show their hidden pattern at a frame:
    /// the first 10 frames of every 30.</summary>
    public static bool BlinkHidden(long frame) => frame % BlinkPeriod < BlinkHiddenFrames;
}

/// <summary>One title sprite formed by a logo star.</summary>
/// <param name="Tile">The sprite's pattern.</param>
/// <param name="X">The screen x it appears at.</param>
/// <param name="Y">The screen y it appears at.</param>
/// <param name="Priority">Drawn in front of the background.</param>
public sealed record TitleSprite(MapTile Tile, int X, int Y, bool Priority);
