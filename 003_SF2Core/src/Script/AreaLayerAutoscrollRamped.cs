namespace SF2.Core.Script;

/// <summary>
/// The player ramped a layer's auto-scroll speed up by a step every
/// few frames, accelerating to <paramref name="Times"/> steps.
/// </summary>
public sealed record AreaLayerAutoscrollRamped(
    int Layer,
    ScrollAxis Axis,
    int Step,
    int Times,
    int FramesApart) : ScriptEvent;
