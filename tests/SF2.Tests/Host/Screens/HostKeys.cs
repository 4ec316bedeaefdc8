using Godot;
using SF2.Host;

namespace SF2.Tests.Host.Screens;

/// <summary>A screen run as Main joins it, driven by the keys that project.godot maps to the pad.</summary>
internal static class HostKeys
{
    static readonly string[] PadActions = ["sf2_up", "sf2_down", "sf2_left", "sf2_right", "sf2_a", "sf2_b", "sf2_c", "sf2_start"];

    /// <summary>A fresh tree, the pad reset and none of its actions left held by an earlier tree.</summary>
    public static SceneTree Fresh()
    {
        SceneTree tree = StandIn.Tree();
        PadInput.Reset();
        foreach (string action in PadActions) Input.ActionRelease(action);
        return tree;
    }

    /// <summary>A fresh tree with Main's game clock, which polls the pad at each game frame, and the pad's key latch.</summary>
    public static SceneTree Tree()
    {
        SceneTree tree = Fresh();
        tree.Root.AddChild(new GameClock(PacingMode.Physics, 60, false));
        GameClock.GameFrameBegan = () => { ScriptedInput.Guard(); PadInput.Poll(); };
        tree.Root.AddChild(new PadInput.PadLatch());
        return tree;
    }

    /// <summary>Each key pressed for a frame and let go, then two seconds for the screen to settle.</summary>
    public static void Press(SceneTree tree, params Key[] keys)
    {
        foreach (Key key in keys)
        {
            Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = true });
            tree.RunFrame(1.0 / 60);
            Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = false });
            for (int frame = 0; frame < 120; frame++) tree.RunFrame(1.0 / 60);
        }
    }
}
