/*
 * Runs small scripts through ScriptMachine and compares the events they produce. Each script is
 * one segment whose line n carries label n, so L(n) jumps to line n. Run executes a script to its
 * end against a BattleState's flags. The stepwise form, Resume then Answer, stops at a yes/no
 * prompt with Pending set and goes on once it is answered; the answer becomes flag 89, which the
 * script then branches on. Broken scripts must throw rather than run.
 */
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Game;
using SF2.Core.Script;

namespace SF2.Tests.Core;

public class ScriptMachineTests
{
    /// <summary>One segment whose line n carries label n.</summary>
    static ScriptSet Script(params ScriptCommand[] lines) => new(
        [new ScriptSegment(0, [.. lines.Select((c, n) => new ScriptLine([new ScriptLabel(n)], c))])],
        [],
        new Dictionary<string, ScriptLabel> { ["map"] = new(0) });

    static ScriptLabel L(int line) => new(line);

    [Fact]
    public void AMapScriptShowsItsLineSetsItsFlagAndJumpsOnIt()
    {
        var game = new GameState();
        var set = Script(
            new SetTextIndex(120),
            new SingleTextbox(Portrait: 3, Speaker: 5),
            new SetFlag(300, true),
            new JumpIfFlagSet(300, L(6)),
            new SetTextIndex(999),
            new SingleTextbox(0xFF, 0xFF),
            new End());

        // The entry label comes from the set's "map" entry, and game.Saved is the state whose
        // flags the script sets.
        var events = ScriptMachine.Run(set, set.Entries["map"], game.Saved);

        // DialogueShown lists the text index, then the speaker (5), then the portrait (3): the
        // reverse of the command's argument order.
        Assert.Equal([new TextCursorSet(120), new DialogueShown(120, 5, 3)], events);
        Assert.Contains(300, game.Saved.SetFlags);
    }

    [Theory]
    [InlineData(true, true, 2)]
    [InlineData(false, true, 1)]
    [InlineData(true, false, 1)]
    [InlineData(false, false, 2)]
    public void AFlagJumpIsTakenOnlyWhenTheFlagIsAsTheCommandAsks(bool value, bool ifSet, int shown)
    {
        var set = Script(
            new SetFlag(300, value),
            ifSet ? new JumpIfFlagSet(300, L(4)) : new JumpIfFlagClear(300, L(4)),
            new SetTextIndex(1),
            new End(),
            new SetTextIndex(2),
            new End());
        // Flags 299 and 301 are set around 300 to show that only flag 300 decides the jump.
        // Setting it false must take 300 out of the set.
        var state = new BattleState { SetFlags = [299, 300, 301] };

        var events = ScriptMachine.Run(set, L(0), state);

        Assert.Equal([new TextCursorSet(shown)], events);
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public void AYesNoPromptWaitsAndItsAnswerIsTheFlagTheScriptBranchesOn(bool yes, int shown)
    {
        var set = Script(
            new PromptYesNo(),
            new JumpIfFlagSet(89, L(4)),
            new SetTextIndex(1),
            new End(),
            new SetTextIndex(2),
            new End());
        // Built directly on a BattleScriptWorld instead of through Run, so the test can stop at
        // the prompt and answer it itself.
        var machine = new ScriptMachine(set, L(0), new BattleScriptWorld(new BattleState()));

        // Resume runs until the prompt and stops there, with no text shown yet.
        machine.Resume();
        Assert.IsType<YesNoQuestion>(machine.Pending);
        Assert.Empty(machine.Events);
        machine.Answer(new YesNoAnswer(yes));

        Assert.True(machine.Finished);
        Assert.Equal([new TextCursorSet(shown)], machine.Events);
    }

    [Theory]
    [InlineData("falls off its segment", typeof(InvalidDataException))]
    [InlineData("text before a cursor", typeof(NotSupportedException))]
    [InlineData("never ends", typeof(NotSupportedException))]
    [InlineData("asks with nobody to answer", typeof(NotSupportedException))]
    public void ABrokenScriptIsRefused(string fault, Type refusal)
    {
        // The faults are: a last line with nothing after it, a textbox with no text index set
        // first, a jump to its own line that never reaches End, and a prompt under Run, which has
        // nobody to answer it.
        var set = fault switch
        {
            "falls off its segment" => Script(new SetTextIndex(1)),
            "text before a cursor" => Script(new SingleTextbox(0, 0), new End()),
            "never ends" => Script(new Jump(L(0))),
            _ => Script(new PromptYesNo(), new End()),
        };

        Assert.Throws(refusal, () => ScriptMachine.Run(set, L(0), new BattleState()));
    }
}
