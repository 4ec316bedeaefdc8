using Godot;

namespace SF2.Host;

/// <summary>The story mode screen.</summary>
public partial class GameScreen : Node2D
{
}
