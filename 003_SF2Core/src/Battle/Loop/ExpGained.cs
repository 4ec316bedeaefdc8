namespace SF2.Core.Battle.Loop;

/// <summary>ユニットに EXP と GOLD が付与されたイベントです。</summary>
/// <param name="Combatant">対象ユニットの戦場 index。</param>
/// <param name="Exp">付与された EXP。</param>
/// <param name="Gold">付与された GOLD。</param>
public sealed record ExpGained(int Combatant, int Exp, int Gold) : BattleEvent;
