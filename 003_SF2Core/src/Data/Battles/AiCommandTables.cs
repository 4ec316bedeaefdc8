/*
 * Immutable record bundling AI byte tables, some flat and some jagged; it checks no lengths, so
 * callers must bound their indexes.
 */
using System.Collections.Immutable;
namespace SF2.Core.Data.Battles;

public sealed record AiCommandTables(
    ImmutableArray<ImmutableArray<byte>> Commandsets,
    ImmutableArray<byte> PathfindingModes,
    ImmutableArray<byte> SwarmBattles,
    ImmutableArray<ImmutableArray<byte>> SwarmEnemyCounts
);
