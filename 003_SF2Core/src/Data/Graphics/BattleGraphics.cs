/*
 * Immutable records for decoded battle-scene graphics: ground, battle sprites, weapon sprites and
 * palettes, and weapon idle poses whose packed frame byte is split into an index and flags.
 */
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

public sealed record BattlesceneGround(int Index, ImmutableArray<MdColor> Colors, TileSet Tiles)
{
    public const int TileCount = 48;
    public static readonly ImmutableArray<int> PaletteIndexes = [3, 4, 8];
}

public sealed record BattleSprite(
    int Index,
    bool IsEnemy,
    int AnimationSpeed,
    ImmutableArray<Palette> Palettes,
    ImmutableArray<TileSet> Frames,
    int StatusOffsetX = 0,
    int StatusOffsetY = 0,
    int MirroredStatusOffsetX = 0)
{
    public const int AllyTiles = 144;
    public const int EnemyTiles = 192;

    /// <summary>
    /// Enemy frames hold 192 tiles and ally frames 144, chosen only by IsEnemy.
    /// </summary>
    public int TilesPerFrame => IsEnemy ? EnemyTiles : AllyTiles;
}

public sealed record WeaponSprite(int Index, TileSet Tiles)
{
    public const int Frames = 4;
    public const int TilesPerFrame = 64;
}

public sealed record WeaponPalette(int Index, MdColor Color14, MdColor Color15);

public sealed record WeaponIdlePose(int Frame, int Layer, int X, int Y, int AlternateX, int AlternateY)
{
    /// <summary>
    /// The low three bits give the frame 0–7, while 0x10 and 0x20 flag mirroring and flipping; 0x13
    /// is frame 3 mirrored.
    /// </summary>
    public int FrameIndex => Frame & 0x07;
    public bool Mirrored => (Frame & 0x10) != 0;
    public bool Flipped => (Frame & 0x20) != 0;
    public bool OverFigure => Layer == 0x02;
}
