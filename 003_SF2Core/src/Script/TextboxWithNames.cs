namespace SF2.Core.Script;

/// <summary>Textbox with character names (variant B).</summary>
public sealed record TextboxWithNames(int Portrait, int Speaker, int Name1, int Name2) : ScriptCommand(0x3);
