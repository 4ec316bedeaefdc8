namespace SF2.Core.Script;

/// <summary>
/// The player slid the special-sprite layer down by
/// <paramref name="Steps"/> over <paramref name="FramesPerStep"/>
/// frames each.
/// </summary>
public sealed record SpecialSpriteLayerLowered(int Steps, int FramesPerStep) : ScriptEvent;
