using Godot;
using SF2.Core.Battle;
using SF2.Core.Game;
using SF2.Host;
using SF2.Host.Camp;

namespace SF2.Tests.Host.Screens;

/// <summary>The camp's screen as the host runs it: its game clock, the pad's key latch and the keys
/// that project.godot maps to the pad's actions.</summary>
[Collection(nameof(StandIn))]
public class CampScreenTests
{
    static readonly string[] PadActions = ["sf2_up", "sf2_down", "sf2_left", "sf2_right", "sf2_a", "sf2_b", "sf2_c", "sf2_start"];

    /// <summary>One key pressed for a frame and let go, then the frames the screen takes to settle.</summary>
    static void Key(SceneTree tree, Key key)
    {
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = true });
        tree.RunFrame(1.0 / 60);
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = false });
        for (int frame = 0; frame < 120; frame++) tree.RunFrame(1.0 / 60);
    }

    [Fact]
    public void TheChurchOpenedAtTheCampTakesThePlayersKeys()
    {
        GameState game = Party.NewGame();
        Combatant fallen = Party.Hold(game, 1);
        (fallen.Level, fallen.Hp) = (3, 0);
        MarathonSession session = MarathonSession.Begin(game, Party.Marathon());
        SceneTree tree = StandIn.Tree();
        PadInput.Reset();
        foreach (string action in PadActions) Input.ActionRelease(action);
        // As Main joins them: the clock polls the pad at each game frame, the latch takes the keys.
        tree.Root.AddChild(new GameClock(PacingMode.Physics, 60, false));
        GameClock.GameFrameBegan = () => { ScriptedInput.Guard(); PadInput.Poll(); };
        tree.Root.AddChild(new PadInput.PadLatch());
        var camp = new CampScreen { SavePath = Path.Combine(StandIn.Folder(), "camp-save.json") };
        tree.Root.AddChild(camp);
        camp.Setup(BlankContent.Camp(), session, new Shader(), null!);
        int church = session.Commands.TakeWhile(c => c is not OpenChurch).Count();
        for (int i = 0; i < church; i++) Key(tree, Godot.Key.Down);

        Key(tree, Godot.Key.C);                     // the church opens over the camp
        Assert.False(camp.HubOpen);
        Key(tree, Godot.Key.Up);                    // RAISE
        Key(tree, Godot.Key.C);
        Key(tree, Godot.Key.C);                     // yes, for 3 x 10 gold
        Assert.Equal(12, session.State.Saved.Combatants[1].Hp);
        Key(tree, Godot.Key.C);                     // another desire: yes
        Key(tree, Godot.Key.X);                     // B: out of the church, back to the camp

        Assert.Equal(60u - 30, session.State.Saved.Gold);
        Assert.True(camp.HubOpen);
        tree.Finish();
    }
}
