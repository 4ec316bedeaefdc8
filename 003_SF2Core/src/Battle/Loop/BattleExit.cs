namespace SF2.Core.Battle.Loop;

/// <summary>Map-reload coordinates for the player party after a battle.</summary>
public sealed record RaftPlacement(int Map, int X, int Y);

/// <summary>
/// The full record of a last <c>BAT</c> step's continuation. See
/// <c>design/BATTLE.md §7</c>.
/// <para>
/// <see cref="EgressBy"/> is <c>null</c> when the battle's bin carried no E000 tag.
/// <see cref="MapEntryCode"/> is only meaningful on <see cref="BattleOutcome.Egress"/>.
/// </para>
/// </summary>
public sealed record BattleExit(
    BattleOutcome Outcome,
    int Battle,
    MapPlacement Placement,
    int MapEntryCode,
    RaftPlacement? RaftReset,
    AfterBattleScript AfterBattleScript,
    EgressMethod? EgressBy = null);
