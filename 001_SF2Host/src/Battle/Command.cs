namespace SF2.Host.Battle;

/// <summary>A command that the player gives a screen: the four directions first, then the buttons.</summary>
public enum Command
{
    Up,
    Down,
    Left,
    Right,
    Confirm,
    Cancel,
    Info,
}
