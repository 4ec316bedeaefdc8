namespace SF2.Core.Script;

/// <summary>The selected layer was scheduled to auto-scroll by Delta per frame
/// for Frames frames.</summary>
public sealed record AreaLayerAutoScrolled(int Layer, int Delta, int Frames) : ScriptEvent;
