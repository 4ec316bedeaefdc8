namespace SF2.Core.Script;

/// <summary>The opcode of an actscript command.</summary>
public enum ActCommandKind
{
}
