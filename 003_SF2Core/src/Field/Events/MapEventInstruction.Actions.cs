/*
 * Defines the map event instructions as immutable records holding their operands; the
 * player-position jump exposes its label as Target, and a call ends control only when marked as a
 * tail call.
 */
using SF2.Core.Script;

namespace SF2.Core.Field.Events;

public sealed record MapEventJumpIfPlayerNotAt(int X, int Y, MapEventLabel To) : MapEventInstruction
{
    /// <summary>
    /// Target returns To, the label taken when the player is not at (X, Y).
    /// </summary>
    public override MapEventLabel? Target => To;
}

public sealed record MapEventMakeEntityWalk(int Entity, int X, int Y, int Range) : MapEventInstruction;

public sealed record MapEventRestoreAllyToMax(int Ally) : MapEventInstruction;

public sealed record MapEventSetItemConsumed(bool Consumed) : MapEventInstruction;

public sealed record MapEventSetFlag(int Flag) : MapEventInstruction;

public sealed record MapEventClearFlag(int Flag) : MapEventInstruction;

public sealed record MapEventShowText(int Text) : MapEventInstruction;

public sealed record MapEventCloseText : MapEventInstruction;

public sealed record MapEventRunScript(ScriptLabel Script) : MapEventInstruction;

public sealed record MapEventPlaySound(int Command) : MapEventInstruction;

public sealed record MapEventCall(MapEventRoutine Routine, bool TailCall) : MapEventInstruction
{
    /// <summary>
    /// EndsControl follows TailCall, so with TailCall false the call does not end control.
    /// </summary>
    public override bool EndsControl => TailCall;
}
