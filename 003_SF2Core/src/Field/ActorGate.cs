namespace SF2.Core.Field;

/// <summary>
/// Reserves (or would reserve) an actor slot for a walk, fade, or alignment command.
/// </summary>
public readonly record struct ActorGate(int Slot, bool Idle, int? FacingWhenDone, string What);
