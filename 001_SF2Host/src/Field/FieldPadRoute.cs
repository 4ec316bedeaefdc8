using SF2.Host.Battle;

namespace SF2.Host.Field;

/// <summary>
/// Which command a pad state gives in the field: a running script or an open menu takes every
/// button, while a field the player can walk leaves the directions to the walk.
/// </summary>
public static class FieldPadRoute
{
    /// <summary>
    /// The command of this poll's current buttons, or null when they give none. A script or a menu
    /// reads the directions as commands. Where the player can walk, the held directions move him
    /// and only B, C and A press, and B held with a direction is the sprint, not a cancel.
    /// </summary>
    public static Command? Press(PadButtons current, bool scriptRunning, bool menuOpen, bool walkable)
    {
        if (scriptRunning || menuOpen || !walkable)
        {
            return CommandOf(current);
        }
        PadButtons buttons = current & ~Pad.Directions;
        if ((current & Pad.Directions) != 0)
        {
            buttons &= ~PadButtons.B;
        }
        return CommandOf(buttons);
    }

    /// <summary>
    /// The first command of a button set in the pad's priority: Left, Right, Up, Down, B, C, A.
    /// Start gives none.
    /// </summary>
    private static Command? CommandOf(PadButtons buttons) =>
        (buttons & PadButtons.Left) != 0 ? Command.Left
        : (buttons & PadButtons.Right) != 0 ? Command.Right
        : (buttons & PadButtons.Up) != 0 ? Command.Up
        : (buttons & PadButtons.Down) != 0 ? Command.Down
        : (buttons & PadButtons.B) != 0 ? Command.Cancel
        : (buttons & PadButtons.C) != 0 ? Command.Confirm
        : (buttons & PadButtons.A) != 0 ? Command.Info
        : null;
}
