namespace SF2.Core.Battle.Loop;

/// <summary>Ends the battlescene.</summary>
public sealed record EndScene : BattlesceneStep;
