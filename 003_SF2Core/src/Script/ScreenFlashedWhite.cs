namespace SF2.Core.Script;

/// <summary>
/// The whole screen flashed white for <paramref name="Duration"/>
/// frames.
/// </summary>
public sealed record ScreenFlashedWhite(int Duration) : ScriptEvent;
