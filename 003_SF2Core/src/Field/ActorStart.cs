using SF2.Core.Script;

namespace SF2.Core.Field;

/// <summary>
/// A declared intent to start a new actor script from the given setup pointer.
/// </summary>
public readonly record struct ActorStart(ActPointer Setup, bool Idle = false);
