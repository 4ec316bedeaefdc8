using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>The fortune-telling screen's graphics: the witch studio field and the
/// question menu, with the bubble cells.</summary>
/// <param name="Tiles">The two arrangements' burst of tiles, in upload order: the field
/// at <see cref="WitchFirstTile"/>, the menu at <see cref="BalloonFirstTile"/>.</param>
/// <param name="Background">The 32×32 witch studio field's cells, row-major from the
/// screen origin.</param>
/// <param name="Palettes">The screen's palettes.</param>
/// <param name="Bubbles"><see cref="BubbleWidth"/>×<see cref="BubbleHeight"/> cells per
/// bubble pattern.</param>
public sealed record WitchScreenGraphics(
    TileSet Tiles, ImmutableArray<MapTile> Background, ImmutableArray<Palette> Palettes,
    ImmutableArray<MapTile> Bubbles)
{
    /// <summary>The witch studio field's width and height, in tiles.</summary>
    public const int Width = 32, Height = 32;
    /// <summary>The witch studio art's first VRAM tile.</summary>
    public const int WitchFirstTile = 256;
    /// <summary>The bubble art's first VRAM tile.</summary>
    public const int BalloonFirstTile = 1024;
    /// <summary>The VRAM tiles both arrangements upload.</summary>
    public const int VramTiles = 0x440;
    /// <summary>The question menu's grid, in tiles: 28 wide, 12 high.</summary>
    public const int MenuWidth = 28, MenuHeight = 12;
    /// <summary>Where the menu's left corner sits, in tiles.</summary>
    public const int MenuX = 2, MenuY = 2;
    /// <summary>The row labels' order — four bubbles: start, continue, delete, copy.</summary>
    public static readonly string[] BubbleLabels = ["START", "CONT.", "DEL.", "COPY"];
    /// <summary>The rank pages' mode labels.</summary>
    public static readonly string[] DifficultyLabels = ["NORM.", "HARD", "SUPER", "OUCH!"];
    /// <summary>The bubbles' places, in tiles.</summary>
    public static readonly (int X, int Y)[] BubblePlaces = [(0, 7), (2, 0), (19, 0), (21, 7)];
    /// <summary>The number of bubbles.</summary>
    public const int BubbleCount = 4;
    /// <summary>The bubbles' frames per pattern.</summary>
    public const int BubbleFrameFrames = 5;
    /// <summary>The bubbles' distinct patterns: 0, 1 and 2.</summary>
    public const int BubblePatterns = 3;
    /// <summary>The bubbles' cell width, in tiles.</summary>
    public const int BubbleWidth = 8;
    /// <summary>The bubbles' cell height, in tiles.</summary>
    public const int BubbleHeight = 5;
    /// <summary>The label's place, in tiles.</summary>
    public static readonly (int X, int Y) BubbleLabelPlace = (1, 2);

    /// <summary>The pattern showing at an animation frame: 0 for 5 frames, 1, 2, then 1
    /// again — the full cycle is 20 frames at 5 per pattern.</summary>
    public static int BubblePattern(int phase) => (phase % 20) switch
        {
            < 5 => 0,
            < 10 => 1,
            < 15 => 2,
            _ => 1,
        };

    /// <summary>A cell's index in the bubble set — the cells are laid out
    /// [bubble][pattern][row][column].</summary>
    public static int BubbleCell(int bubble, int pattern, int x, int y) =>
        ((bubble * BubblePatterns + pattern) * BubbleHeight + y) * BubbleWidth + x;
}
