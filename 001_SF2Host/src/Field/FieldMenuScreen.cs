using Godot;

namespace SF2.Host.Field;

/// <summary>The field menu: member, magic, item and search.</summary>
public partial class FieldMenuScreen : Node2D
{
}
