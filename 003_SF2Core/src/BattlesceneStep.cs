namespace
SF2.Core.Battle.Loop;

/// <summary>
/// Steps are single-frame actions. Sometimes they are linked together with <see cref="Wait"/>.
/// </summary>
public abstract record BattlesceneStep;
