/*
 * Step that holds a number of frames to wait; any int is accepted.
 */
namespace SF2.Core.Battle.Loop;

public sealed record Wait (int Frames) : BattlesceneStep;
