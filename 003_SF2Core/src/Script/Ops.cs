/*
 * Decoded interpreter operations as immutable records, each tagged with a fixed Index code.
 * Jump-style records report their label through Target and say through EndsFlow whether the next
 * operation can follow.
 */
using System.Collections.Immutable;

namespace SF2.Core.Script;

/// <summary>Immutable decoded interpreter operation.</summary>
public abstract record ScriptCommand(int Index)
{
    /// <summary>Absolute successor label for a jump operation.</summary>
    public virtual ScriptLabel? Target => null;

    /// <summary>True when execution does not fall through to the next operation.</summary>
    public virtual bool EndsFlow => false;
}

/// <summary>
/// End carries index 0xFFFF and stops flow, so nothing follows it.
/// </summary>
public sealed record End() : ScriptCommand(0xFFFF)
{
    public override bool EndsFlow => true;
}

public sealed record Wait(int Frames) : ScriptCommand(0x8000);

/// <summary>
/// An unconditional Jump also stops flow, leaving its label as its only successor.
/// </summary>
public sealed record Jump(ScriptLabel To) : ScriptCommand(0x0B)
{
    public override ScriptLabel? Target => To;
    public override bool EndsFlow => true;
}

/// <summary>
/// Conditional jumps keep EndsFlow false, so both the label and the next operation are successors.
/// </summary>
public sealed record JumpIfFlagSet(int Flag, ScriptLabel To)
    : ScriptCommand(0x0C)
{
    public override ScriptLabel? Target => To;
}

public sealed record JumpIfFlagClear(int Flag, ScriptLabel To)
    : ScriptCommand(0x0D)
{
    public override ScriptLabel? Target => To;
}

public sealed record JumpIfInDefeatedList(int Character, ScriptLabel To)
    : ScriptCommand(0x0E)
{
    public override ScriptLabel? Target => To;
}

public sealed record JumpIfCharacterDead(int Character, ScriptLabel To)
    : ScriptCommand(0x0F)
{
    public override ScriptLabel? Target => To;
}
