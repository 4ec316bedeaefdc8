/*
 * Step that wraps a single sound command, which is compared by value in record equality.
 */
namespace SF2.Core.Battle.Loop;

using SF2.Core.Sound;

public sealed record PlaySound (SoundCommand
Sound) : BattlesceneStep;
