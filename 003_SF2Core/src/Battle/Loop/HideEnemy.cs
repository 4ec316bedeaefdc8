namespace SF2.Core.Battle.Loop;

/// <summary>Hides the enemy figure.</summary>
public sealed record HideEnemy : BattlesceneStep;
