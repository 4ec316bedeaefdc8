namespace SF2.Core.Script;

/// <summary>Single textbox with character names (variant A).</summary>
public sealed record SingleTextboxWithNames(int Portrait, int Speaker, int Name1, int Name2) : ScriptCommand(0x1);
