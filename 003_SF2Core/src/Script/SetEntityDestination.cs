namespace SF2.Core.Script;

/// <summary>
/// Walks an entity in the direction of a tile.
/// </summary>
public sealed record SetEntityDestination(int Entity, int X, int Y, bool Wait)
	: ScriptCommand((byte) ScriptCommandType.SetEntityDestination);
