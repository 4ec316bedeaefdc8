namespace SF2.Core.Script;

/// <summary>
/// The open portraits blink (eyes close).
/// </summary>
public sealed record PortraitEyesClosed : ScriptEvent;
