using SF2.Host;
using SF2.Host.Battle;
using SF2.Host.Options;

namespace SF2.Tests.Host.Screens;

[Collection(nameof(StandIn))]
public class StartMenuTests
{
    /// <summary>The mode menu with its cursor on MARATHON, its changes recorded.</summary>
    static StartMenu Menu(List<OptionKey> changed)
    {
        var menu = new StartMenu { OnChanged = changed.Add };
        menu.Setup(null!, storyCursor: false);   // nothing is drawn off the tree
        return menu;
    }

    /// <summary>One frame with <paramref name="command"/> pressed on the pad.</summary>
    static void Press(StartMenu menu, params Command[] commands)
    {
        foreach (Command command in commands)
        {
            PadInput.Reset();
            PadInput.Inject(command);
            menu.GameFrame();
        }
        PadInput.Reset();
    }

    [Fact]
    public void AnOptionChangedInTheStartMenuIsSavedAndReadAtTheNextStart()
    {
        var args = new Dictionary<string, string> { ["user-data-dir"] = StandIn.Folder() };
        HostOptions.Configure(args, fixedRate: false);
        int changedTo = 1 - HostOptions.State.Get(OptionKey.Sprint);
        var changed = new List<OptionKey>();
        StartMenu menu = Menu(changed);

        Press(menu, Command.Down, Command.Confirm);   // OPTIONS
        Assert.Equal("Options", menu.PageName);
        Press(menu, Command.Right);                   // the first row, sprint

        Assert.Equal([OptionKey.Sprint], changed);
        string file = File.ReadAllText(Path.Combine(args["user-data-dir"], HostOptions.FileName));
        Assert.Contains($"sprint=\"{OptionsState.DefOf(OptionKey.Sprint).Tokens[changedTo]}\"", file);

        // The process keeps one options state: put this session's value back unsaved, then start again.
        HostOptions.State.Change(OptionKey.Sprint, 1, HostOptions.Platform);
        HostOptions.Configure(args, fixedRate: false);
        Assert.Equal(changedTo, HostOptions.State.Get(OptionKey.Sprint));
    }

    [Theory]
    [InlineData("", true, 0, true)]                   // a fixed-rate run changes its own session only
    [InlineData("volume=10", false, 4, false)]        // volume stops at its top
    public void AChangeTheMenuRefusesOrAFixedRateRunIsNotWritten(string flag, bool fixedRate, int row, bool changes)
    {
        var args = new Dictionary<string, string> { ["user-data-dir"] = StandIn.Folder() };
        if (flag.Split('=') is [var name, var value]) args[name] = value;
        HostOptions.Configure(args, fixedRate);
        var changed = new List<OptionKey>();
        StartMenu menu = Menu(changed);

        Press(menu, Command.Down, Command.Confirm);
        Press(menu, [.. Enumerable.Repeat(Command.Down, row), Command.Right]);

        Assert.Equal(changes, changed.Count == 1);
        Assert.False(File.Exists(Path.Combine(args["user-data-dir"], HostOptions.FileName)));
    }
}
