using System.Collections.Immutable;

namespace SF2.Core.Data.Maps;

/// <summary>
/// Cross-map globals: which maps switch on a data flag, the party followers declared
/// after new-game setup, the separate overworld-follower pair, and the overworld maps
/// themselves (which additionally block some terrain effects).
/// </summary>
/// <param name="FlagSwitchedMaps">Map-loading redirects done while a flag is set.</param>
/// <param name="Followers">Follower declarations, in ROM order (Max, Guntz,
/// mode-specific Peter).</param>
/// <param name="OverworldFollowers">Remaining overworld-follower pair (Max, Peter).</param>
/// <param name="OverworldMaps">Overworld map IDs.</param>
public sealed record MapGlobalData(
    ImmutableArray<FlagSwitchedMap> FlagSwitchedMaps,
    ImmutableArray<FollowerDeclaration> Followers,
    ImmutableArray<FollowerDeclaration> OverworldFollowers,
    ImmutableArray<int> OverworldMaps)
{
    /// <summary>True when <paramref name="map"/> is an overworld map.</summary>
    public bool IsOverworldMap(int map)
    {
        // This is a linear scan of the IDs. An empty list makes every map non-overworld, and a
        // repeated ID has no extra effect.
        return OverworldMaps.Contains(map);
    }
}
