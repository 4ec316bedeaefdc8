/*
 * Drives the field menu through its questions, checking an item used, a target cancelled, an empty
 * cell searched and an item given. Drive starts the run, feeds each answer in order and gathers
 * the message lines from every batch of events, so a test reads both the lines shown and the run's
 * final state or pending question.
 */
using SF2.Core.Battle;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Host.Field;
using static SF2.Tests.Host.Field.TinyField;

namespace SF2.Tests.Host.Field;

/// <summary>
/// The field menu as FieldMenuScreen.Begin opens it: Core's FieldMenuRules over the field's state,
/// wrapped in a ServiceRun and driven through the host's ServiceMenuRun.
/// </summary>
public class FieldMenuTests
{
    /// <summary>
    /// Diamond choices: Right opens the items, Up uses, Left gives, and a null choice backs out of
    /// a menu.
    /// </summary>
    static readonly DiamondMenuAnswer Item = new(DiamondChoice.Right), Use = new(DiamondChoice.Up),
        GiveIt = new(DiamondChoice.Left), Back = new(null);

    /// <summary>Opens the menu over the state, gives the answers in turn and returns the lines shown.</summary>
    static (IMenuRun Run, int[] Lines) Drive(GameState state, params Answer[] answers)
    {
        IMenuRun run = new ServiceMenuRun(new ServiceRun(
            context => FieldMenuRules.FieldMenu(context, Menu([], Events())), state));
        var events = run.Start().ToList();
        foreach (var answer in answers)
            events.AddRange(run.Answer(answer));
        return (run, [.. events.OfType<MessageShown>().Select(m => m.Line)]);
    }

    [Fact]
    public void UsingAnAntidoteOnAPoisonedMemberCuresHimAndUsesItUp()
    {
        var state = State();
        Give(state, 0, Antidote);
        state.Saved.Combatants[1].Status = StatusEffects.None with { Poison = true };

        // Member 0 picks the antidote in slot 0, member 1 is its target, and the two Backs close
        // the item menu and then the field menu.
        var (run, lines) = Drive(state, Item, Use, new MembersListAnswer(0, 0), new MembersListAnswer(1), Back, Back);

        Assert.True(run.Finished);
        Assert.Equal([0x95], lines);
        Assert.False(run.State.Saved.Combatants[1].Status.Poison);
        Assert.Empty(Held(run.State, 0));
    }

    [Fact]
    public void CancellingTheTargetReopensTheUserListWithTheItemKept()
    {
        var state = State();
        Give(state, 0, Antidote);

        // Cancelling at the target leaves the run asking again rather than finished.
        var (run, _) = Drive(state, Item, Use, new MembersListAnswer(0, 0), MembersListAnswer.Cancelled);

        var users = Assert.IsType<MembersListQuestion>(run.Pending);
        Assert.Equal((MembersListPage.Items, ItemAction.Use), (users.Page, users.Action));
        Assert.Equal([Antidote], Held(run.State, 0));
    }

    [Fact]
    public void TheMenusSearchOfAnEmptyCellSaysNothingWasThereAndCloses()
    {
        var (run, lines) = Drive(State(), new DiamondMenuAnswer(DiamondChoice.Down));

        Assert.True(run.Finished);
        Assert.Equal([423, 412], lines);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GivingPassesTheItemOrExchangesItWithAFullMember(bool full)
    {
        var state = State();
        Give(state, 0, Herb);
        Give(state, 1, full ? [1, 2, 5, 4] : [1, 2]);

        // Member 0 gives its slot 0 herb to member 1, choosing member 1's slot 2, which decides
        // the swap only when member 1 is full.
        var (run, lines) = Drive(state, Item, GiveIt, new MembersListAnswer(0, 0), new MembersListAnswer(1, 2), Back, Back);

        Assert.True(run.Finished);
        Assert.Equal([54, full ? 66 : 65], lines);
        Assert.Equal(full ? [5] : [], Held(run.State, 0));
        // In the exchange member 0 receives the 5 from slot 2, and the herb goes last, after the 4
        // that followed it.
        Assert.Equal(full ? [1, 2, 4, Herb] : [1, 2, Herb], Held(run.State, 1));
    }
}
