namespace SF2.Core.Script;

/// <summary>
/// Moves an entity's head like they're nodding 'yes'.
/// </summary>
public sealed record NodHead(int Entity)
	: ScriptCommand((byte) ScriptCommandType.NodHead);
