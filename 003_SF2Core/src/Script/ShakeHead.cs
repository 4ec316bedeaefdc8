namespace SF2.Core.Script;

/// <summary>
/// Moves an entity's head like they're shaking their head saying 'no'.
/// </summary>
public sealed record ShakeHead(int Entity)
	: ScriptCommand((byte) ScriptCommandType.ShakeHead);
