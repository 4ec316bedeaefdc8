namespace SF2.Core.Data.Battles;

/// <summary>
/// The Kraken's terrain move costs.
/// </summary>
public sealed class KrakenMoveCosts
{
    /// <summary>The sixteen terrain entries.</summary>
    public const int TerrainTypes = 16;

    /// <param name="costs">The sixteen <c>MOVE_COST_*</c> entries.</param>
    public KrakenMoveCosts(System.Collections.Immutable.ImmutableArray<byte> costs)
    {
        // Only an exact sixteen-entry table is accepted, so any terrain type from 0 to 15 indexes
        // Costs without a further check.
        if (costs.Length != TerrainTypes)
            throw new System.ArgumentException(
                $"The Kraken move cost table has {TerrainTypes} entries, got {costs.Length}.", nameof(costs));
        Costs = costs;
    }

    /// <summary>The sixteen terrain entries.</summary>
    public System.Collections.Immutable.ImmutableArray<byte> Costs { get; }
}
