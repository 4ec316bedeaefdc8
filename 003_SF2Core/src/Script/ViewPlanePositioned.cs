namespace SF2.Core.Script;

/// <summary>
/// The viewing plane skipped directly to the given position
/// without animating.
/// </summary>
public sealed record ViewPlanePositioned(int Plane, int X, int Y) : ScriptEvent;
