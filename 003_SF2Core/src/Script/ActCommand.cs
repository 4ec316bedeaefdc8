namespace SF2.Core.Script;

/// <summary>
/// Represents a jump label within the act.
/// </summary>
/// <param name="Id">Unique identifier of the label.</param>
public readonly record struct ActLabel(int Id);

/// <summary>
/// An individual command with an act script.
/// </summary>
/// <param name="Index">Index of the command in the act.</param>
public abstract record ActCommand(
    int Index)
{
    /// <summary>
    /// The jump label this command targets, if any.
    /// Returns <see langword="null"/> if this command doesn't target a label.
    /// </summary>
    public virtual ActLabel? Target => null;

    /// <summary>
    /// Whether the script ends in this instruction.
    /// Returns <see langword="true"/> if this command ends the script,
    /// <see langword="false"/> otherwise.
    /// </summary>
    public virtual bool EndsFlow => false;
}

/// <summary>
/// Pause the script for a set amount of frames.
/// </summary>
public sealed record ActWait(
    int Frames)
: ActCommand(0
    /* <=> Wait */
    );

/// <summary>
/// Pauses the script, waiting until some entity reaches its destination.
/// If no entity was previously selected, the command does nothing.
/// Requires 2 frames to act.
/// </summary>
public sealed record ActWaitDestination()
: ActCommand(1
    /* <=> WaitDes */
    );

/// <summary>
/// Select the next character on the party.
/// </summary>
public sealed record ActControlCharacter()
: ActCommand(2
    /* <=> CharaCont */
    );

/// <summary>
/// Make an entity follow some position.
/// </summary>
public sealed record ActFollow(
    int Entity,
    int X,
    int Y)
: ActCommand(3
    /* <=> Ibaru */
    )
;

/// <summary>
/// Moves the player character relative to their current position.
/// Requires 2 frames to act.
/// </summary>
public sealed record ActMoveRelative(
    int X,
    int Y)
: ActCommand(4
    /* <=> Movb */
    );

/// <summary>
/// Moves the player to a position ignoring their current position.
/// Requires 2 frames to act.
/// </summary>
public sealed record ActMoveAbsolute(
    int X,
    int Y)
: ActCommand(5
    /* <=> Movf */
    )
;

/// <summary>
/// Make the entity walk randomly within a certain range.
/// </summary>
public sealed record ActWalkRandomly(
    int CenterX,
    int CenterY,
    int Range)
: ActCommand(6
    /* <=> Rusf */
    )
;

/// <summary>
/// Gives control to the player over the raft after some cinematic.
/// </summary>
public sealed record ActControlRaft()
: ActCommand(7
    /* <=> Kziyu */
    );
