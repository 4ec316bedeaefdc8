namespace SF2.Core.Script;

/// <summary>
/// Copies one entity to another.
/// </summary>
public sealed record CloneEntity(int Source, int Copy)
	: ScriptCommand((byte) ScriptCommandType.CloneEntity);
