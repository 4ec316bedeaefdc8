namespace SF2.Core.Game;

/// <summary>A battle scene, by index into the message calendar's battle table. The presentation
/// scene hands off to the combat screen for this battle and returns to the field on its end;
/// battle resolution itself stays in SF2.Core.Battle.</summary>
public sealed record BattleStarted(int Battle) : GameEvent;
