using Godot;

namespace SF2.Host.Services;

/// <summary>The shop and church screen.</summary>
public partial class ServiceScreen : Node2D
{
}
