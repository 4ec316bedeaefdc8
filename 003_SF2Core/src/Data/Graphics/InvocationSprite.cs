using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// One of the invocation's sprites: its position, its whole palette, and the pixels of each
/// frame it is shown in.
/// </summary>
public sealed record InvocationSprite(
    int Index,
    int X,
    int Y,
    ImmutableArray<MdColor> Colors,
    ImmutableArray<InvocationFrame> Frames)
{
    /// <summary>VRAM tile 0x100 starts the ally bank.</summary>
    public const int AllyFirstTile = 0x100;

    /// <summary>VRAM tile 0x520 starts the spell's own tiles.</summary>
    public const int SpellFirstTile = 0x620 - AllyFirstTile;

    public const int Sprites = 16;

    /// <summary>
    /// Sizes count tiles, so 4 by 4 tiles of 8 pixels makes a 32 by 32 sprite.
    /// </summary>
    public const int SpriteWidth = 4;
    public const int SpriteHeight = 4;

    public const int Layer = 2;
}

/// <summary>
/// One drawn picture of a sprite: the pixels of each tile bank it is shown with.
/// </summary>
public sealed record InvocationFrame(TileSet AllyTiles, TileSet? SpellTiles);
