namespace SF2.Core.Script;

/// <summary>
/// The current special sprite switched to its
/// <paramref name="Variant"/>-th animation.
/// </summary>
public sealed record SpecialSpriteAnimated(int Variant) : ScriptEvent;
