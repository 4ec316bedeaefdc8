namespace SF2.Core.Game;

/// <summary>A running game: the story's or the marathon's.</summary>
public interface IGameSession
{
}
