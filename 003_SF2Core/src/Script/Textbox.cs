namespace SF2.Core.Script;

/// <summary>Textbox (variant B).</summary>
public sealed record Textbox(int Portrait, int Speaker) : ScriptCommand(0x2);
