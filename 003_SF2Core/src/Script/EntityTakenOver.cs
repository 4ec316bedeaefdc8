namespace SF2.Core.Script;

/// <summary>The requested entity was taken over into the current slot. Previous
/// is the old current entity number, Entity is the taken-over number.</summary>
public sealed record EntityTakenOver(int Entity, int Previous) : ScriptEvent;
