namespace SF2.Core.Battle.Setup;

using System.Collections.Immutable;

/// <summary>One of beforebattlecutscenesdata.asm's BATTLE_*_NEUTRALENTITYCOORDS.</summary>
public sealed record NeutralBattleEntity(int Battle, int X, int Y);
