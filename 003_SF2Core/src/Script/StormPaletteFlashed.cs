namespace SF2.Core.Script;

/// <summary>The storm palette flash was scheduled. Frames is the requested hold
/// time.</summary>
public sealed record StormPaletteFlashed(int Frames) : ScriptEvent;
