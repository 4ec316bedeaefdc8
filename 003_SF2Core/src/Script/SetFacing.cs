namespace SF2.Core.Script;

/// <summary>
/// Sets an entity's direction.
/// </summary>
public sealed record SetFacing(int Entity, int Facing)
	: ScriptCommand((byte) ScriptCommandType.SetFacing), ISkippedForDeadAlly
{
	/// <summary>
	/// The entity being turned is the one ISkippedForDeadAlly checks.
	/// </summary>
	public int DeadCheckedEntity => Entity;
}
