using System.Collections.Immutable;

namespace SF2.Core.Field;

/// <summary>
/// The follower script tables: a map whose mode word carries the follower bit drives its followers from one of
/// these routines.
/// </summary>
/// <param name="Followers">The ordinary follower table.</param>
/// <param name="OverworldFollowers">The overworld follower table.</param>
public sealed record FollowerScripts(
    ImmutableArray<uint> Followers,
    ImmutableArray<uint> OverworldFollowers)
{
    /// <summary>The routine address for a follower, read from the overworld table or the ordinary one.</summary>
    public uint Address(bool overworld, int follower) =>
        (overworld ? OverworldFollowers : Followers) is var ordered && (uint)follower < ordered.Length
            ? ordered[follower]
            : throw new ArgumentOutOfRangeException(nameof(follower), follower,
                $"the {(overworld ? "overworld" : "ordinary")} follower table has {ordered.Length} entries");
}
