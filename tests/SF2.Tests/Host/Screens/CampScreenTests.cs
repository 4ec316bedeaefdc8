using Godot;
using SF2.Core.Battle;
using SF2.Core.Data.Maps;
using SF2.Core.Game;
using SF2.Host;
using SF2.Host.Camp;

namespace SF2.Tests.Host.Screens;

/// <summary>The camp's screen as the host runs it, worked with the player's keys.</summary>
[Collection(nameof(StandIn))]
public class CampScreenTests
{
    [Fact]
    public void TheChurchOpenedAtTheCampTakesThePlayersKeys()
    {
        GameState game = Party.NewGame();
        Combatant fallen = Party.Hold(game, 1);
        (fallen.Level, fallen.Hp) = (3, 0);
        MarathonSession session = MarathonSession.Begin(game, Party.Marathon());
        SceneTree tree = HostKeys.Tree();
        var camp = new CampScreen { SavePath = Path.Combine(StandIn.Folder(), "camp-save.json") };
        tree.Root.AddChild(camp);
        camp.Setup(BlankContent.Make(Party.Data), session, new Shader(), null!);
        int church = session.Commands.TakeWhile(c => c is not OpenChurch).Count();
        for (int i = 0; i < church; i++) HostKeys.Press(tree, Key.Down);

        HostKeys.Press(tree, Key.C);                 // the church opens over the camp
        Assert.False(camp.HubOpen);
        HostKeys.Press(tree, Key.Up, Key.C, Key.C);  // RAISE, yes, for 3 x 10 gold
        Assert.Equal(12, session.State.Saved.Combatants[1].Hp);
        HostKeys.Press(tree, Key.C, Key.X);          // another desire: yes; then B, out of the church

        Assert.Equal(60u - 30, session.State.Saved.Gold);
        Assert.True(camp.HubOpen);
        tree.Finish();
    }

    [Fact]
    public void TheCampsWorldIsBuiltOverAMapWhoseAreaStopsShortOfItsEdge()
    {
        RomContent content = BlankContent.Make(Party.Data);
        MapSections sections = content.FieldSections(0);
        BlankContent.Get<Dictionary<int, MapSections>>(content, "_fieldSections")[0] =
            sections with { Areas = [sections.Areas[0] with { MainLayerEndX = 61, MainLayerEndY = 61 }] };

        var world = new CampWorld(content, new Shader(), _ => false);

        Assert.NotNull(world);
    }
}
