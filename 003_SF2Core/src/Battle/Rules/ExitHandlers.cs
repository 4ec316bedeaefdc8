using System.Collections.Immutable;

namespace SF2.Core.Battle.Rules;

/// <summary>savepoints.asm:53-61 — FEAT_SAVEPOINTS, exit type 6. Four bytes
/// per battle indexed by the exit target the cursor map returned
/// (32*11+24 = 376 entries).</summary>
public sealed record SavepointEntry(int Map, int X, int Y, int Facing);

/// <summary>goldenrock.asm:686-695 and stormtower.asm:929-938 — FEAT_RAFT,
/// exit types 4 and 5. Both tables have 35 entries: 24 cursor positions
/// plus "ExitBattle" and the eleven map rows 3-13.</summary>
public sealed record RaftResetEntry(int SavepointMap, int RaftMap, int RaftX, int RaftY);

/// <summary>The per-battle records the cursor/savepoint setup loads:
/// the FEAT_SAVEPOINTS destinations (goldenrock.asm:686-695,
/// stormtower.asm:929-938), the FEAT_RAFT map/position reset tables
/// (savepoints.asm:45-51, 63-69), and the after-battle join flags the
/// setup reloads (battles.asm:20, :52, :84 — BATTLE_FLAG_236 bit 7).</summary>
public sealed record BattleExitData(
    ImmutableArray<SavepointEntry> Savepoints,
    ImmutableArray<RaftResetEntry> RaftResets,
    ImmutableArray<byte> AfterBattleJoins);
