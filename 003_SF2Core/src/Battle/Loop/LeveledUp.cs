namespace SF2.Core.Battle.Loop;

/// <summary>レベルが上がり、成長が反映された時に発生するイベントです。</summary>
/// <param name="Combatant">レベルアップしたユニットの戦場 index。</param>
/// <param name="NewLevel">レベルアップ後のレベル。</param>
/// <param name="HpGain">HP 上昇量。</param>
/// <param name="MpGain">MP 上昇量。</param>
/// <param name="AttackGain">攻撃力上昇量。</param>
/// <param name="DefenseGain">防御力上昇量。</param>
/// <param name="AgilityGain">素早さ上昇量。</param>
/// <param name="SpellLearned">成長で習得した呪文の ID。</param>
/// <param name="SpellLevel">習得した呪文のレベル。</param>
public sealed record LeveledUp(
    int Combatant,
    int NewLevel,
    int HpGain,
    int MpGain,
    int AttackGain,
    int DefenseGain,
    int AgilityGain,
    int? SpellLearned,
    int? SpellLevel) : BattleEvent;
