/*
 * Immutable records hold battle scene layout data: integer grids for the background and the enemy,
 * positioned tile pieces for ally, weapon and ground, and a base palette and status graphics.
 */
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

public readonly record struct ScenePiece(int X, int Y, int FirstTile, bool Mirror, bool Flip)
{
    public const int Size = 32;
}

public sealed record BattlesceneLayouts(
    ImmutableArray<int> Background,
    ImmutableArray<int> EnemyLayout,
    ImmutableArray<ScenePiece> Ally,
    ImmutableArray<ScenePiece> Weapon,
    ImmutableArray<ScenePiece> Ground,
    Palette BasePalette,
    StatusAnimationGraphics Status)
{
    /// <summary>
    /// The grid sizes are constants: 12 rows by 32 columns make 384 background cells, and 16
    /// columns by 12 rows make 192 enemy cells.
    /// </summary>
    public const int BackgroundRows = 12;
    public const int BackgroundColumns = 32;
    public const int EnemyColumns = 16;
    public const int EnemyRows = 12;
    public const int BackgroundTop = 56;
    public const int EnemyLeft = 16;
    public const int EnemyTop = 48;
}
