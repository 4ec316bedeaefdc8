namespace
SF2.Core.Battle.Loop;

/// <summary>
/// Equal Message and Timed values make two steps compare equal.
/// </summary>
public sealed record ShowMessage (BattlesceneMessage
Message, bool Timed) : BattlesceneStep;
