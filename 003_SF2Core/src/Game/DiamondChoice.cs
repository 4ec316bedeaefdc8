namespace SF2.Core.Game;

/// <summary>An arm of a diamond menu.</summary>
public enum DiamondChoice
{
    Up,
    Left,
    Right,
    Down,
}
