/*
 * Decoded assets for the logo animation: a tile set, a base palette, a palette cycle and one flat
 * list of sprite placements, plus the fixed timings and positions used to play it. FrameCount and
 * Frame both read that list in groups of SpritesPerFrame entries.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// One sprite placement of the logo animation.
/// </summary>
public readonly record struct SegaLogoSprite(int X, int Y, int TileIndex);

public sealed record SegaLogoGraphics(
    TileSet Tiles,
    Palette Palette,
    ImmutableArray<Palette> PaletteCycle,
    ImmutableArray<SegaLogoSprite> Sprites,
    int PauseFrame)
{
    public const int SpritesPerFrame = 4;
    public const int SpriteColumns = 4;
    public const int SpriteRows = 4;
    public const int SpriteSize = 32;
    public const int VramTiles = 448;
    public const int LogoFirstTile = 256;
    public const int HoldFrames = 20;
    public const int TrademarkTile = 98;
    public const int TrademarkX = 202;
    public const int TrademarkY = 88;
    public const int TrademarkColumns = 2;
    public const int TrademarkDelayFrames = 10;
    public const int CycleFramesPerStep = 3;
    public const int FinalWaitFrames = 60;

    /// <summary>
    /// Integer division drops trailing sprites that do not fill a whole frame; for example, 10
    /// sprites give 2 frames, and frame 1 covers sprites 4 through 7.
    /// </summary>
    public int FrameCount => Sprites.Length / SpritesPerFrame;

    public ReadOnlySpan<SegaLogoSprite> Frame(int frame) => Sprites.AsSpan(frame * SpritesPerFrame, SpritesPerFrame);
}
