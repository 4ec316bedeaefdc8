namespace SF2.Core.Script;

/// <summary>
/// Moves an entity next to someone in the battle party.
/// </summary>
public sealed record MoveEntityNextToPlayer(int Entity, int Side)
	: ScriptCommand((byte) ScriptCommandType.MoveEntityNextToPlayer);
