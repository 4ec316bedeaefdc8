using System.Collections.Immutable;

namespace SF2.Core.Data;

/// <summary>
/// The laser-fixture facing table.
///
/// Holds a list of battle IDs plus one row of facing bytes per battle;
/// <see cref="NoLaser"/> (<c>$FF</c>) means the fixture is absent.
/// </summary>
public sealed record LaserFacingData(
    ImmutableArray<int> Battles,
    ImmutableArray<ImmutableArray<byte>> FacingByBattle)
{
    /// <summary>
    /// Sentinel for "this fixture is absent" in <see cref="FacingByBattle"/>.
    /// </summary>
    public const byte NoLaser = 0xFF;

    /// <summary>Parallel arrays: <c>battle_id</c> and its facing row.</summary>
    public ImmutableArray<int> Battles { get; init; } = Battles;

    /// <summary>One facing row per battle.</summary>
    public ImmutableArray<ImmutableArray<byte>> FacingByBattle { get; init; } = FacingByBattle;
}
