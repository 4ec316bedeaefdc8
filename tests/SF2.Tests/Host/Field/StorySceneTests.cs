using Godot;
using SF2.Core.Data.MapSetups;
using SF2.Core.Game;
using SF2.Tests.Host.Screens;
using static SF2.Tests.Host.Field.TinyField;

namespace SF2.Tests.Host.Field;

/// <summary>A scene of the story that the field's scene player refuses, played by GameScreen as the host runs it.</summary>
[Collection(nameof(StandIn))]
public class StorySceneTests
{
    [Fact]
    public void AfterARefusedSceneTheFieldMenuOpens()
    {
        GameState state = State();
        state.Field!.Entities[5] = Entity(X, Y + 1);
        state.Field.Roles.Npcs[0] = 5;
        // NPC role 0 (event entity 128) runs the script that shows line 120.
        var events = Events(new EntityEventTable([new MapSetupEntityEvent(128, default, new MapEventHandlerRef(1))],
            new DefaultMapSetupEntityEvent(default, new MapEventHandlerRef(0))));
        var session = GameSession.Resume(state, new GameSessionData(Party.Marathon().Battle, TinyField.Data(Sections(), events)));
        SceneTree tree = StoryMenuTests.Play(session, Party.Data);

        HostKeys.Press(tree, Key.C, Key.Z);              // C: talk, a scene the field refuses; A: the field menu

        Assert.IsType<DiamondMenuQuestion>(session.Pending);
        tree.Finish();
    }
}
