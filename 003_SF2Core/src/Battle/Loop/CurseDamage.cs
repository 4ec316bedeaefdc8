namespace SF2.Core.Battle.Loop;

/// <summary>Hit points the cursed status swept from a combatant.</summary>
public sealed record CurseDamage(int Combatant, int Damage, bool Defeated) : BattleEvent;
