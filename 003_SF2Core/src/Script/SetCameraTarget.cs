namespace SF2.Core.Script;

/// <summary>
/// Moves the camera towards an entity.
/// </summary>
public sealed record SetCameraTarget(int Entity)
	: ScriptCommand((byte) ScriptCommandType.SetCameraTarget);
