using System.Collections.Immutable;

namespace SF2.Import.Script;

/// <summary>
/// The follower actscript tables, read from the rom.
///
/// Two tables of <see cref="Count"/> absolute script pointers each: one for ordinary maps and one
/// for the overworld.
/// </summary>
public sealed class FollowerActscripts
{
    public const uint FollowersTable = 0x4438A;
    public const uint OverworldFollowersTable = 0x4439E;
    public const int Count = 5;

    private FollowerActscripts(ImmutableArray<uint> followers, ImmutableArray<uint> overworldFollowers)
    {
        _followers = followers;
        _overworldFollowers = overworldFollowers;
        // Distinct keeps the first occurrence in order, so ordinary scripts come first. A script
        // used by both tables appears once.
        Roots = [.. followers.Concat(overworldFollowers).Distinct()];
    }

    public static FollowerActscripts Import(RomImage rom) => new(ReadTable(rom, FollowersTable), ReadTable(rom, OverworldFollowersTable));

    private readonly ImmutableArray<uint> _followers;
    private readonly ImmutableArray<uint> _overworldFollowers;

    public ImmutableArray<uint> Followers => _followers;
    public ImmutableArray<uint> OverworldFollowers => _overworldFollowers;

    /// <summary>
    /// The distinct scripts of both tables, ordinary ones first.
    /// </summary>
    public ImmutableArray<uint> Roots { get; }

    /// <summary>
    /// follower must lie in 0..Count-1; any other value throws rather than reading past the table.
    /// </summary>
    public uint Address(bool overworld, int follower)
    {
        var table = overworld ? _overworldFollowers : _followers;
        if (follower < 0 || follower >= table.Length)
            throw new ArgumentOutOfRangeException(nameof(follower), follower, $"the {(overworld ? "overworld" : "ordinary")} follower table has {table.Length} entries.");
        return table[follower];
    }

    private static ImmutableArray<uint> ReadTable(RomImage rom, uint address)
    {
        // MoveToImmutable requires the builder to hold exactly its capacity, so the loop must add
        // exactly Count entries.
        var builder = ImmutableArray.CreateBuilder<uint>(Count);
        for (var i = 0; i < Count; i++)
            builder.Add(rom.U32(address + (uint)(i * 4)));

        return builder.MoveToImmutable();
    }
}
