using System.Reflection;
using Godot;
using SF2.Host;
using SF2.Runner;

namespace SF2.Tests.Host.Start;

/// <summary>The ROM chooser of a launch that finds no ROM, with Main made and stepped as the runner does.</summary>
[Collection(nameof(StandIn))]
public class ChooserTests
{
    /// <summary>Every node below <paramref name="node"/>.</summary>
    static IEnumerable<Node> Below(Node node) => node.GetChildren().SelectMany(child => (Node[])[child, .. Below(child)]);

    /// <summary>The host's own help text for the chooser.</summary>
    static string RomHelp => (string)typeof(Main).GetField("RomHelp", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

    [Fact]
    public void WithNoRomTheChooserOpensWithTheHelpAndAWrongFileIsRefusedAndAskedAgain()
    {
        string folder = StandIn.Folder(), profile = Path.Combine(folder, "profile");
        string search = Directory.CreateDirectory(Path.Combine(folder, "search")).FullName;
        string wrong = Path.Combine(folder, "other game.gen");
        // A file that the chooser must refuse as not the supported ROM.
        File.WriteAllBytes(wrong, new byte[0x20_0000]);
        // These are saved so that finally can restore the process's command line.
        string[] engineArgs = OS.GetCmdlineArgs(), userArgs = OS.GetCmdlineUserArgs();
        (string resRoot, string userRoot, Action began) = (ProjectSettings.ResRoot, ProjectSettings.UserRoot, GameClock.GameFrameBegan);
        string? romVariable = System.Environment.GetEnvironmentVariable("SF2_ROM");
        try
        {
            // With the variable unset and the search folder empty, nothing supplies a ROM and the
            // chooser must open.
            System.Environment.SetEnvironmentVariable("SF2_ROM", null);
            (ProjectSettings.ResRoot, ProjectSettings.UserRoot) = (StandIn.HostProject, Path.Combine(folder, "data"));
            OS.SetCommandLine(["--", "--user-data-dir", profile, "--rom-search-dir", search]);
            SceneTree tree = StandIn.Tree();
            var main = new Main { Name = "Main" };
            tree.Root.AddChild(main);
            // One frame lets Main find no ROM and build the chooser.
            tree.RunFrame(1.0 / 60);

            FileDialog picker = Assert.Single(main.GetChildren().OfType<FileDialog>());
            Label note = Assert.Single(Below(main).OfType<Label>());
            Assert.True(picker.Visible);
            Assert.Equal(RomHelp, note.Text);

            // Godot emits file_selected, then hides the dialog.
            var chosen = (FileDialog.FileSelectedEventHandler)typeof(FileDialog)
                .GetField(nameof(FileDialog.FileSelected), BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(picker)!;
            // Calling the dialog's event delegate through reflection stands for Godot emitting
            // file_selected.
            chosen(wrong);
            picker.Visible = false;
            Assert.False(tree.RunFrame(1.0 / 60));

            // The refused pick reopens the dialog, with the refusal and the file's path ahead of
            // the help.
            Assert.True(picker.Visible);
            Assert.StartsWith("That file is not ", note.Text);
            Assert.EndsWith($":\n{wrong}\n\n{RomHelp}", note.Text);
            // No rom.cfg means the refused file is not remembered for the next launch.
            Assert.False(File.Exists(Path.Combine(profile, "rom.cfg")));
            tree.Finish();
        }
        finally
        {
            // The user arguments go back after "--", where Godot keeps them apart from the
            // engine's.
            OS.SetCommandLine([.. engineArgs, "--", .. userArgs]);
            (ProjectSettings.ResRoot, ProjectSettings.UserRoot, GameClock.GameFrameBegan) = (resRoot, userRoot, began);
            System.Environment.SetEnvironmentVariable("SF2_ROM", romVariable);
        }
    }
}
