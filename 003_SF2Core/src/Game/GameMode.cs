namespace SF2.Core.Game;

/// <summary>What a game session is doing.</summary>
public enum GameMode
{
    Field,
    Asking,
    Battle,
    Camp,
    Finished,
}
