namespace SF2.Core.Script;

/// <summary>The opcode of a map script command.</summary>
public enum ScriptCommandType
{
}
