namespace SF2.Core.Game;

/// <summary>A menu that the witch asks at the start of a game.</summary>
public enum WitchMenu
{
    /// <summary>The difficulty pick.</summary>
    Difficulty,
}
