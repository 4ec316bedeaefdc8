using Godot;
using SF2.Host;

namespace SF2.Tests.Host.Screens;

[Collection(nameof(StandIn))]
public class TouchControlsTests
{
    /// <summary>A tree with the pad's key latch and the touch controls, its window the game's own size.</summary>
    static (SceneTree Tree, TouchControls Touch) Game()
    {
        SceneTree tree = HostKeys.Fresh();
        tree.Root.Size = tree.Root.ContentScaleSize = new Vector2I(TouchControls.ViewWidth, TouchControls.ViewHeight);
        tree.Root.AddChild(new PadInput.PadLatch());
        var touch = new TouchControls();
        tree.Root.AddChild(touch);
        touch.Setup();
        return (tree, touch);
    }

    /// <summary>One engine frame (the touches go out), then the game frame's poll.</summary>
    static PadButtons Frame(SceneTree tree)
    {
        tree.RunFrame(1.0 / 60);
        PadInput.Poll();
        return PadInput.Held;
    }

    static void Finger(int index, float x, float y, bool down) =>
        Input.ParseInputEvent(new InputEventScreenTouch { Index = index, Position = new Vector2(x, y), Pressed = down });

    static void Slide(int index, float x, float y) =>
        Input.ParseInputEvent(new InputEventScreenDrag { Index = index, Position = new Vector2(x, y) });

    [Theory]
    [InlineData("UP", PadButtons.Up)]
    [InlineData("A", PadButtons.A)]
    public void EachControlHoldsItsPadButtonUntilLifted(string control, PadButtons button)
    {
        var (tree, touch) = Game();

        touch.PressByTest(control);
        Assert.Equal(button, Frame(tree));

        touch.ReleaseTestTouches();
        Assert.Equal(PadButtons.None, Frame(tree));
        tree.Finish();
    }

    [Fact]
    public void ADirectionHeldSurvivesATappedButtonAndSlidesToAnother()
    {
        var (tree, _) = Game();

        Finger(0, 15, 180, true);      // LEFT
        Finger(1, 243, 174, true);     // C
        Finger(2, 243, 174, true);     // C again, a second finger
        Assert.Equal(PadButtons.Left | PadButtons.C, Frame(tree));

        Finger(1, 243, 174, false);
        Assert.Equal(PadButtons.Left | PadButtons.C, Frame(tree));   // the second finger still holds C
        Finger(2, 243, 174, false);
        Assert.Equal(PadButtons.Left, Frame(tree));

        Slide(0, 34, 161);             // onto UP
        Assert.Equal(PadButtons.Up, Frame(tree));
        Slide(0, 34, 180);             // the pad's centre belongs to no direction
        Assert.Equal(PadButtons.None, Frame(tree));
        tree.Finish();
    }
}
