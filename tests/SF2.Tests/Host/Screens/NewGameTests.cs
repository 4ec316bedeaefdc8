/*
 * Tests the new-game path through the witch's screen and the core routine behind it. The screen
 * tests drive a WitchScreen with commands and stub callbacks, then check its step, notice and
 * state. The save test runs the new-game screens through a ServiceRun, writes the result as the
 * host does, begins a marathon, reads the file back and continues from it.
 */
using SF2.Core.Battle.Loop;
using SF2.Core.Game;
using SF2.Core.Game.Marathon;
using SF2.Host.Battle;
using SF2.Host.Marathon;
using SF2.Host.Title;

namespace SF2.Tests.Host.Screens;

/// <summary>
/// The collection keeps these tests from running alongside others that share the host's static
/// state, such as MarathonHost.Slot set below.
/// </summary>
[Collection(nameof(StandIn))]
public class NewGameTests
{
    [Theory]
    [InlineData(false, false, "Menu", 0)]   // no save: refused here, the host is never asked
    [InlineData(true, false, "Menu", 1)]    // the host could not load it: back to the menu
    [InlineData(true, true, "Waiting", 1)]  // loaded: the game moves on
    public void ContinueIsRefusedOnAnEmptySlotAndOtherwiseLeftToTheHost(bool saved, bool loads, string step, int asked)
    {
        // Counts how often the host's callback is asked, so a refusal on an empty slot shows as
        // zero.
        int continues = 0;
        var witch = new WitchScreen
        {
            HasSave = () => saved,
            OnContinue = () => { continues++; return loads; },
        };

        witch.Press(Command.Right);     // START -> CONT.
        witch.Press(Command.Confirm);

        Assert.Equal((step, asked), (witch.StepName, continues));
        // A notice appears only when there is no save; a failed load returns to the menu without
        // one.
        Assert.Equal(saved, witch.Notice is null);
    }

    [Fact]
    public void StartPicksASlotAndBeginsTheStoryOnIt()
    {
        // The field data is given as null! since this test checks only the slot, the state and the
        // first question.
        var data = new GameSessionData(Party.Marathon().Battle, Field: null!);
        var slots = new List<int>();
        GameSession? session = null;
        var witch = new WitchScreen
        {
            StoryNewGame = slot =>
            {
                slots.Add(slot);
                // One Down from the first entry picks SLOT 2, so the callback gets 2 and Begin
                // gets the zero-based 1.
                return session = GameSession.Begin(Party.Blank(), data, slot - 1);
            },
        };

        witch.Press(Command.Confirm);   // START: the slot picker
        witch.Press(Command.Cancel);    // back to the menu
        Assert.Equal("Menu", witch.StepName);
        witch.Press(Command.Confirm);
        witch.Press(Command.Down);      // SLOT 2
        witch.Press(Command.Confirm);

        // A single entry shows that the first, cancelled visit to the picker started nothing.
        Assert.Equal([2], slots);
        Assert.Equal("Waiting", witch.StepName);
        // Same, not Equal: the screen holds the session's own state object.
        Assert.Same(session!.State, witch.State);
        Assert.IsType<NameAllyQuestion>(session.Pending);   // the new game's screens ask for the name
    }

    [Fact]
    public void ANewGameIsSavedToItsSlotAndContinuedFromIt()
    {
        string path = Path.Combine(StandIn.Folder(), "marathon-save.json");
        var run = new ServiceRun(NewGame.WitchNewGameScreens(Party.Data), Party.Blank());
        run.Start();
        Assert.IsType<NameAllyQuestion>(run.Pending);
        run.Answer(new NameAllyAnswer("ALEX"));
        // After the name, the witch menu answer 0 is the difficulty pick, which finishes the run
        // with a save request.
        var last = run.Answer(new WitchMenuAnswer(0));
        Assert.True(run.Finished);
        Assert.IsType<SaveRequested>(last[^1]);

        // The witch's save request on slot 2, then the marathon begun and written, as the host does.
        MarathonHost.Slot = 2 - 1;
        // Both writes go to one path, and the read below must find the begun marathon from the
        // second.
        MarathonHost.Write(path, run.State);
        var begun = MarathonSession.Begin(run.State, Party.Marathon());
        MarathonHost.Write(path, begun.State);

        SaveDocument document = MarathonHost.Read(path);
        var continued = MarathonSession.Continue(document.State, Party.Marathon());

        // The slot is stored zero-based, so slot 2 reads back as 1.
        Assert.Equal(1, document.Slot);
        Assert.Equal(GameMode.Camp, continued.Mode);
        Assert.Equal(MarathonSchedule.Vanilla.First, continued.State.Marathon!.NextBattle);
        GameState game = continued.State;
        Assert.Equal("ALEX", game.Saved.Combatants[0].Name);
        Assert.Equal(NewGame.StartingGold, game.Saved.Gold);
        Assert.Equal((3, 3), (game.Saved.Map, game.EgressMap));
        Assert.Contains(0, game.Saved.SetFlags);        // the hero is in the force
        // 12 matches the Grows(12) start in Party's class growth.
        Assert.Equal(12, game.Saved.Combatants[0].HpMax);
    }

    [Theory]
    [InlineData(0, new int[0])]
    [InlineData(1, new[] { NewGame.DifficultyFlagLow })]
    [InlineData(2, new[] { NewGame.DifficultyFlagHigh })]
    [InlineData(3, new[] { NewGame.DifficultyFlagLow, NewGame.DifficultyFlagHigh })]
    public void TheDifficultyPickSetsItsBitsAsFlagsAndPicksItsLine(int difficulty, int[] flags)
    {
        var run = Party.Run(NewGame.WitchNewGameScreens(Party.Data), Party.Blank(), new NameAllyAnswer("ALEX"));

        var told = run.Answer(new WitchMenuAnswer(difficulty));

        int[] difficultyFlags = [NewGame.DifficultyFlagLow, NewGame.DifficultyFlagHigh];
        // Intersect drops every flag but the two difficulty ones, and Order gives a fixed order to
        // compare against.
        Assert.Equal(flags, run.State.Saved.SetFlags.Intersect(difficultyFlags).Order());
        Assert.Equal(233 + difficulty, told.OfType<MessageShown>().First().Line);
    }
}
