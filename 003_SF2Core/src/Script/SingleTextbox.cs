namespace SF2.Core.Script;

/// <summary>Single textbox (variant A): opens a textbox with a portrait and speaker.</summary>
public sealed record SingleTextbox(int Portrait, int Speaker) : ScriptCommand(0x0);
