namespace SF2.Core.Stats;

/// <summary>A combatant's current stats.</summary>
public sealed record Stats
{
}
