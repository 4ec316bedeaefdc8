namespace SF2.Core.Script;

/// <summary>
/// Moves an entity's sprite back and forth rapidly.
/// </summary>
public sealed record EntityShiver(int Entity)
	: ScriptCommand((byte) ScriptCommandType.EntityShiver);
