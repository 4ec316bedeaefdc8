using Godot;

namespace SF2.Host;

public partial class Main : Node2D, IGameFrameTick
{
}
