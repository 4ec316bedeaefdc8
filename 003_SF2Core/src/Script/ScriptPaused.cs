namespace SF2.Core.Script;

/// <summary>A pause request was issued for the given number of frames.</summary>
public sealed record ScriptPaused(int Frames) : ScriptEvent;
