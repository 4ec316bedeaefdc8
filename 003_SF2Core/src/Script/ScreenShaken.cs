namespace SF2.Core.Script;

/// <summary>
/// The screen shook with the given amount of jitter.
/// </summary>
public sealed record ScreenShaken(int Amount) : ScriptEvent;
