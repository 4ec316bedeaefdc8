/*
 * Declares immutable script-command records for placing, flashing, re-spriting and animating
 * entities, each passing its own fixed number to the ScriptCommand base. Four of them also
 * implement ISkippedForDeadAlly, returning their Entity as DeadCheckedEntity.
 */
namespace SF2.Core.Script;

/// <summary>
/// Has the same fields as SetPosition, but is a separate command passing 23 rather than 25.
/// </summary>
public sealed record class SetPositionWithFlash(int Entity, int X, int Y, int Facing) : ScriptCommand(23), ISkippedForDeadAlly
{
    public int DeadCheckedEntity => Entity;
}

public sealed record class FlashEntityWhite(int Entity, int Duration) : ScriptCommand(24);

public sealed record class SetPosition(int Entity, int X, int Y, int Facing) : ScriptCommand(25), ISkippedForDeadAlly
{
    public int DeadCheckedEntity => Entity;
}

public sealed record class SetSprite(int Entity, int Sprite) : ScriptCommand(26);

public sealed record class StartEntityAnimation(int Entity) : ScriptCommand(27), ISkippedForDeadAlly
{
    public int DeadCheckedEntity => Entity;
}

public sealed record class StopEntityAnimation(int Entity) : ScriptCommand(28), ISkippedForDeadAlly
{
    public int DeadCheckedEntity => Entity;
}

/// <summary>
/// Like FlashEntityWhite and SetSprite, this command does not implement ISkippedForDeadAlly.
/// </summary>
public sealed record class AnimateEntityTransition(int Entity, int Transition) : ScriptCommand(34);
