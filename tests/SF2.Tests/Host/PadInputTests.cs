using Godot;
using SF2.Host;
using SF2.Host.Battle;

namespace SF2.Tests.Host;

[Collection(nameof(StandIn))]
public class PadInputTests
{
    /// <summary>A tree with the host's key latch and pad router in it, and the pad released.</summary>
    static SceneTree Game()
    {
        SceneTree tree = StandIn.Tree();
        PadInput.Reset();
        tree.Root.AddChild(new PadInput.PadLatch());
        tree.Root.AddChild(new PadRouter());
        return tree;
    }

    /// <summary>One engine frame (the events go out), then the game frame's poll.</summary>
    static Command[] Frame(SceneTree tree)
    {
        tree.RunFrame(1.0 / 60);
        PadInput.Poll();
        return PadInput.Commands.ToArray();
    }

    static InputEventKey Key(long physical, bool pressed) => new() { PhysicalKeycode = (Key)physical, Pressed = pressed };

    [Fact]
    public void AKeyPressIsTheCommandForOneFrameAndItsReleaseEndsIt()
    {
        SceneTree tree = Game();
        const long Up = 4194320, C = 67;

        Input.ParseInputEvent(Key(Up, true));
        Assert.Equal([Command.Up], Frame(tree));
        Assert.Empty(Frame(tree));   // held, waiting for its repeat

        Input.ParseInputEvent(Key(C, true));
        Assert.Equal([Command.Up, Command.Confirm], Frame(tree));

        Input.ParseInputEvent(Key(Up, false));
        Input.ParseInputEvent(Key(C, false));
        Frame(tree);
        Assert.Equal(PadButtons.None, PadInput.Held);
        tree.Finish();
    }

    [Fact]
    public void PadButtonsGoThroughTheRouterAndTheInputMap()
    {
        SceneTree tree = Game();

        // An unknown pad takes the modern layout: the bottom face button is C. The d-pad is in the map.
        Input.ParseInputEvent(new InputEventJoypadButton { Device = 0, ButtonIndex = (JoyButton)PadSource.A, Pressed = true });
        Input.ParseInputEvent(new InputEventJoypadButton { Device = 0, ButtonIndex = (JoyButton)13, Pressed = true });
        Assert.Equal([Command.Left, Command.Confirm], Frame(tree));

        Input.ParseInputEvent(new InputEventJoypadButton { Device = 0, ButtonIndex = (JoyButton)PadSource.A, Pressed = false });
        Input.ParseInputEvent(new InputEventJoypadButton { Device = 0, ButtonIndex = (JoyButton)13, Pressed = false });
        Frame(tree);
        Assert.Equal(PadButtons.None, PadInput.Held);
        tree.Finish();
    }

    [Fact]
    public void OpposingDirectionsKeepTheSideHeldFirstAndAPairPressedAtOnceGivesNeither()
    {
        var pad = new Pad();

        pad.Poll(PadButtons.Up);
        pad.Poll(PadButtons.Up | PadButtons.Down | PadButtons.Right);
        Assert.Equal(PadButtons.Up | PadButtons.Right, pad.Held);

        pad.Reset();
        pad.Poll(PadButtons.Left | PadButtons.Right | PadButtons.C);
        Assert.Equal(PadButtons.None, pad.Held);   // neither side, and the buttons are masked

        pad.FilterDirections = false;
        pad.Poll(PadButtons.Left | PadButtons.Right | PadButtons.C);
        Assert.Equal(PadButtons.Left | PadButtons.Right | PadButtons.C, pad.Held);
    }

    [Fact]
    public void AHoldRepeatsAfterTheDelayAndThenEveryPeriod()
    {
        var pad = new Pad();
        var current = new List<int>();
        for (int poll = 0; poll < Pad.RepeatDelay + 2 * Pad.RepeatPeriod + 1; poll++)
        {
            pad.Poll(PadButtons.Down);
            if (pad.Command == Command.Down) current.Add(poll);
        }

        Assert.Equal([0, Pad.RepeatDelay, Pad.RepeatDelay + Pad.RepeatPeriod, Pad.RepeatDelay + 2 * Pad.RepeatPeriod], current);
    }
}
