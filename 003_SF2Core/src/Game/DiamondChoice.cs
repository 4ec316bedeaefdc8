namespace SF2.Core.Game;

/// <summary>
/// An arm of a diamond menu. The values are the arms' positions in the menu's names and tiles:
/// top, left, right, bottom.
/// </summary>
public enum DiamondChoice
{
    /// <summary>The top arm.</summary>
    Up = 0,

    /// <summary>The left arm.</summary>
    Left = 1,

    /// <summary>The right arm.</summary>
    Right = 2,

    /// <summary>The bottom arm.</summary>
    Down = 3,
}
