/*
 * Steps the player through a field session, checking moves, blocks, area edges, warps, door
 * triggers, stair runs, talking to entities, the field menu's opening and chest searches. Each
 * test changes the tiny field's cells, entities or map sections, resumes a session over that state
 * and calls Step or Interact, then reads the returned events, the phase and entity 0.
 */
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Data.MapSetups;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Sound;
using static SF2.Tests.Host.Field.TinyField;

namespace SF2.Tests.Host.Field;

/// <summary>
/// The field as the game screen drives it: GameScreen's step and buttons reach Core's
/// FieldSession (Step, Interact), which runs PlayerStep, the probes and MapEventRunner.
/// </summary>
public class FieldSessionTests
{
    static FieldEntity Player(FieldSession session) => session.State.Field!.Entities[0];

    [Theory]
    [InlineData(FieldDirection.Right, 11, 10)]
    public void AStepMovesThePlayerOneCellAndTurnsHim(FieldDirection direction, int x, int y)
    {
        var session = FieldSession.Resume(State(), Data(Sections()));

        session.Step(direction);

        // Facing is compared as the direction's numeric value, so a step leaves the player facing
        // the way it went.
        Assert.Equal((x, y, (int)direction), (Player(session).X, Player(session).Y, Player(session).Facing));
        Assert.Equal(FieldPhase.Exploring, session.Phase);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AStepIntoABlockedCellOrAnEntityIsRefusedButStillTurns(bool entity)
    {
        var state = State();
        if (entity)
            state.Field!.Entities[5] = Entity(X + 1, Y);
        else
            Cell(state, X + 1, Y, MapCellPassage.Blocked);
        var session = FieldSession.Resume(state, Data(Sections()));

        session.Step(FieldDirection.Right);

        Assert.Equal((X, Y, (int)FieldDirection.Right), (Player(session).X, Player(session).Y, Player(session).Facing));
    }

    /// <summary>
    /// At (0, 10) a step left goes nowhere, up-left keeps only the upward part and faces up, and at
    /// the corner (19, 19) down-right goes nowhere but still faces that way.
    /// </summary>
    [Theory]
    [InlineData(0, 10, FieldDirection.Left, 0, 10, FieldDirection.Left)]
    [InlineData(0, 10, FieldDirection.UpLeft, 0, 9, FieldDirection.Up)]
    [InlineData(19, 19, FieldDirection.DownRight, 19, 19, FieldDirection.DownRight)]
    public void AtTheAreaEdgeOnlyTheOpenAxisIsTaken(int x, int y, FieldDirection direction, int toX, int toY, FieldDirection facing)
    {
        var state = State();
        state.Field!.Entities[0] = state.Field.Entities[0] with { X = x, Y = y };
        var session = FieldSession.Resume(state, Data(Sections()));

        session.Step(direction);

        Assert.Equal((toX, toY, (int)facing), (Player(session).X, Player(session).Y, Player(session).Facing));
    }

    [Fact]
    public void AStepOntoAWarpCellLeavesTheFieldWithTheWarpAndItsSound()
    {
        var state = State();
        Cell(state, X, Y - 1, MapCellPassage.Open, MapCellTrigger.Warp);
        // Only the cell at Y - 1 carries the warp trigger, and of the two warp events the one on
        // that cell is taken.
        var sections = Sections(
            new MapWarpEvent(X, Y - 2, false, 8, 1, 1, 0),
            new MapWarpEvent(X, Y - 1, false, 7, 4, 5, 1));
        var session = FieldSession.Resume(state, Data(sections));

        var events = session.Step(FieldDirection.Up);

        Assert.Equal(FieldPhase.Leaving, session.Phase);
        Assert.Equal(new MapEvent(MapEventKind.Warp, 7, 4, 5, 1), session.Warp);
        Assert.Contains(new SoundPlayed(SoundCommand.FromWord(89)), events);
        // Once the phase is Leaving, a further step throws.
        Assert.Throws<InvalidOperationException>(() => session.Step(FieldDirection.Up));
    }

    [Fact]
    public void AStepOntoADoorsTriggerRedrawsTheDoorAndSoundsIt()
    {
        var state = State();
        // Layout rows are 64 cells wide; cell (30, 30) gets block 77 as the copy's source.
        state.Field!.Layout[30 * 64 + 30] = new MapCellInfo(77, MapCellPassage.Open, MapCellTrigger.None);
        // Stepping onto (X, Y - 1) copies one block from (30, 30) to (X, Y - 2).
        var door = new MapBlockCopyEvent(X, Y - 1, 30, 30, 1, 1, X, Y - 2);
        var session = FieldSession.Resume(state, Data(new MapSections([], [door], [], [], [])));

        var events = session.Step(FieldDirection.Up);

        Assert.Equal(77, session.State.Field!.Layout[(Y - 2) * 64 + X].Block);
        Assert.Contains(new SoundPlayed(SoundCommand.FromWord(92)), events);
    }

    [Theory]
    [InlineData(MapCellPassage.StairsDown, FieldDirection.Right, 1, 1)]
    [InlineData(MapCellPassage.StairsDown, FieldDirection.Left, -1, -1)]
    [InlineData(MapCellPassage.StairsUp, FieldDirection.Right, 1, -1)]
    [InlineData(MapCellPassage.StairsUp, FieldDirection.Left, -1, 1)]
    public void ASideStepAlongAStairRunClimbsOrDescends(MapCellPassage stairs, FieldDirection direction, int dx, int dy)
    {
        var state = State();
        // The player's cell and the diagonal cell beyond share one stair kind; StairsDown goes
        // down stepping right and up stepping left, StairsUp the opposite.
        Cell(state, X, Y, stairs);
        Cell(state, X + dx, Y + dy, stairs);
        var session = FieldSession.Resume(state, Data(Sections()));

        session.Step(direction);

        Assert.Equal((X + dx, Y + dy), (Player(session).X, Player(session).Y));
    }

    [Fact]
    public void ASideStepOffAStairCellWithNoStairBeyondStaysLevel()
    {
        var state = State();
        Cell(state, X, Y, MapCellPassage.StairsUp);
        // The up-right cell holds the other stair kind, so it does not continue the run.
        Cell(state, X + 1, Y - 1, MapCellPassage.StairsDown);
        var session = FieldSession.Resume(state, Data(Sections()));

        session.Step(FieldDirection.Right);

        Assert.Equal((X + 1, Y), (Player(session).X, Player(session).Y));
    }

    [Theory]
    [InlineData(5, 0, false, 120)]
    [InlineData(6, 1, false, 999)]
    [InlineData(5, 0, true, 120)]
    public void TalkingToAnEntityRunsItsOwnEventElseTheDefault(int slot, int npc, bool stepping, int line)
    {
        var state = State();
        // One stepping in from the next cell is talked to once it is most of the way in.
        state.Field!.Entities[slot] = stepping
            ? Entity(X + 1, Y + 1) with { Travel = new EntityTravel((X + 1) * 384 - 200, (Y + 1) * 384, X * 384, (Y + 1) * 384) }
            : Entity(X, Y + 1);
        // Roles.Npcs maps an NPC role to an entity slot: role 0 to slot 5, role 1 to slot 6.
        state.Field.Roles.Npcs[npc] = slot;
        // NPC role 0 is event entity 128 (32 + 96).
        var events = Events(new EntityEventTable(
            [new MapSetupEntityEvent(128, default, new MapEventHandlerRef(1))],
            new DefaultMapSetupEntityEvent(default, new MapEventHandlerRef(0))));
        var session = FieldSession.Resume(state, Data(Sections(), events));

        var shown = session.Interact().OfType<MessageShown>().Select(m => m.Line);

        Assert.Equal([line], shown);
    }

    [Fact]
    public void TheActionButtonWithNothingInFrontOpensTheFieldMenu()
    {
        var session = FieldSession.Resume(State(), Data(Sections()));

        Assert.Empty(session.Interact().OfType<MessageShown>());
        Assert.Equal(FieldPhase.Asking, session.Phase);
        // With nothing at the cell, Interact shows no line and leaves the session asking the
        // field's diamond menu.
        Assert.Equal(new DiamondMenuQuestion(DiamondMenu.Field), session.Pending);
    }

    /// <summary>A closed chest (flag 700, a herb) in front of the player.</summary>
    static FieldSession Chest(Action<GameState>? prepare = null)
    {
        var state = State();
        Cell(state, X, Y + 1, MapCellPassage.Blocked, MapCellTrigger.Chest);
        prepare?.Invoke(state);
        var events = Events();
        // One event table feeds both the field data and the menu rules, which hold the chest block
        // for cell (X, Y + 1).
        return FieldSession.Resume(state, Data(Sections(), events, Menu([new ChestBlock(X, Y + 1, 700, Herb)], events)));
    }

    [Fact]
    public void SearchingAChestGivesItsItemToTheLeaderAndSetsItsFlag()
    {
        var session = Chest();

        var shown = session.Interact().OfType<MessageShown>().Select(m => m.Line);

        Assert.Equal([403, 413, 415], shown);
        Assert.Equal([Herb], Held(session.State, 0));
        Assert.Contains(700, session.State.Saved.SetFlags);
    }

    [Fact]
    public void ASearchedChestDoesNotGiveTwice()
    {
        var session = Chest();
        session.Interact();

        var shown = session.Interact().OfType<MessageShown>().Select(m => m.Line);

        Assert.Equal([403, 408], shown);
        Assert.Equal([Herb], Held(session.State, 0));
    }

    [Fact]
    public void AChestNobodyHasRoomForStaysClosed()
    {
        var session = Chest(state =>
        {
            // Both members hold four items, so neither has room for the herb.
            Give(state, 0, 1, 1, 1, 1);
            Give(state, 1, 1, 1, 1, 1);
        });

        var shown = session.Interact().OfType<MessageShown>().Select(m => m.Line);

        Assert.Equal([403, 413, 417], shown);
        Assert.DoesNotContain(700, session.State.Saved.SetFlags);
    }
}
