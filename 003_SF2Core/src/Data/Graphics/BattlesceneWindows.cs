namespace SF2.Core.Data.Graphics;

/// <summary>
/// Where the battle scene's dialogue windows sit on screen.
/// </summary>
public static class BattlesceneWindows
{
    /// <summary>
    /// Right-side windows end at column 31, so a window 10 wide starts at column 21; EnemyRow also
    /// sets the 20-frame blink period of the wait arrow.
    /// </summary>
    public const int AllyRow = 1, EnemyRow = 20, RightEdge = 31, LeftColumn = 1;

    public static (int Column, int Row) AllyPlacement(bool left, int width) =>
        (left ? LeftColumn : RightEdge - width, AllyRow);

    /// <summary>
    /// Enemy windows use the same columns as ally windows and differ only in row.
    /// </summary>
    public static (int Column, int Row) EnemyPlacement(bool left, int width) =>
        (left ? LeftColumn : RightEdge - width, EnemyRow);

    /// <summary>The wait arrow blinks: off for the last six frames of every twenty.</summary>
    public static bool WaitArrowOn(int frame) => EnemyRow - frame % EnemyRow > 6;
}
