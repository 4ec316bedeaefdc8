namespace SF2.Host;

/// <summary>Something that the game clock steps once per game frame.</summary>
public interface IGameFrameTick
{
    /// <summary>Runs one game frame.</summary>
    void GameFrame();
}
