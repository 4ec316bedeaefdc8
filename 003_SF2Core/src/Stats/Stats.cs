namespace SF2.Core.Stats;

/// <summary>A combatant's current stats.</summary>
public sealed record Stats
{
    /// <summary>Remaining HP: for an enemy, what is left of its maximum HP.</summary>
    public int Hp { get; init; }
}
