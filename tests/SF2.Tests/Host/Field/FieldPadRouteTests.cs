using SF2.Host;
using SF2.Host.Battle;
using SF2.Host.Field;
using B = SF2.Host.PadButtons;

namespace SF2.Tests.Host.Field;

/// <summary>FieldScreen's poll: which command the held pad gives in the field.</summary>
public class FieldPadRouteTests
{
    [Theory]
    // A script, an open menu or a field the player cannot walk reads directions as commands,
    // in the pad's priority Left, Right, Up, Down, B, C, A.
    [InlineData(B.Left | B.Right | B.Up | B.Down | B.B | B.C | B.A, true, false, true, Command.Left)]
    [InlineData(B.Right | B.Up | B.B, false, true, true, Command.Right)]
    [InlineData(B.Up | B.Down, true, false, false, Command.Up)]
    [InlineData(B.Down | B.B, false, false, false, Command.Down)]
    [InlineData(B.B | B.C | B.A, true, false, true, Command.Cancel)]
    [InlineData(B.C | B.A, false, true, true, Command.Confirm)]
    [InlineData(B.A | B.Start, true, false, true, Command.Info)]
    [InlineData(B.Start, true, false, true, null)]
    // Where the player walks, the directions are the walk's, and B with a direction is the sprint.
    [InlineData(B.Down | B.B | B.C, false, false, true, Command.Confirm)]
    [InlineData(B.B | B.C, false, false, true, Command.Cancel)]
    public void ThePadGivesTheCommandItsPriorityAndTheWalkLeave(PadButtons held, bool script, bool menu, bool walkable, Command? command)
    {
        Assert.Equal(command, FieldPadRoute.Press(held, script, menu, walkable));
    }
}
