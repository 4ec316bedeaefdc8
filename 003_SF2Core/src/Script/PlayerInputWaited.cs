namespace SF2.Core.Script;

/// <summary>
/// The script waited for the player to make an input.
/// </summary>
public sealed record PlayerInputWaited : ScriptEvent;
