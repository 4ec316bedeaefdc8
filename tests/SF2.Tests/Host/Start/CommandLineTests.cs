/*
 * Launches the runner's assembly as a dotnet process of its own, with temporary profile, search
 * and data folders and no SF2_ROM. It collects the exit code and both output streams, and checks
 * that bad arguments and an unsupported ROM end with exit code 1 and a message on stderr, while a
 * --frames run without a ROM exits 0 and prints the smoke line. Each run is a separate process, so
 * this class needs no shared collection.
 */
using System.Diagnostics;
using SF2.Runner;

namespace SF2.Tests.Host.Start;

/// <summary>The host's launch as the runner starts it, in a process of its own: what it refuses and how a
/// ROM-less harness run ends.</summary>
public class CommandLineTests
{
    /// <summary>Runs the stand-in build with <paramref name="userArgs"/> after "--", no SF2_ROM and empty
    /// profile and search folders; a run that does not end within 30 seconds is killed and fails.</summary>
    static (int Code, string Out, string Err) Run(params string[] userArgs)
    {
        string folder = StandIn.Folder();
        // DOTNET_HOST_PATH names the dotnet executable when set; otherwise "dotnet" is found on
        // the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (string argument in (string[])["--", "--user-data-dir", Path.Combine(folder, "profile"), "--rom-search-dir", Directory.CreateDirectory(Path.Combine(folder, "search")).FullName, .. userArgs])
            start.ArgumentList.Add(argument);
        // Keeps the user's SF2_ROM and data folder out of the launch, so the ROM search sees only
        // the empty folders.
        start.Environment.Remove("SF2_ROM");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
        using Process process = Process.Start(start)!;
        // Both streams are read before waiting, so a full pipe cannot stall the child while
        // WaitForExit blocks.
        Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30_000))
        {
            // Killing the whole tree stops any child processes along with the host.
            process.Kill(entireProcessTree: true);
            Assert.Fail($"The host did not end: {string.Join(' ', userArgs)}");
        }
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>
    /// Each case asks for 2 frames, so a launch that got past the argument checks would still end;
    /// no SMOKE line shows it stopped first.
    /// </summary>
    [Theory]
    [InlineData("Unexpected argument 'game.gen'.", "--frames", "2", "game.gen")]
    [InlineData("--battle 45: there are battles 0 to 44.", "--frames", "2", "--battle", "45")]
    [InlineData("--battle needs a value.", "--frames", "2", "--battle")]
    public void ABadArgumentEndsTheLaunchWithExitCode1AndItsMessage(string message, params string[] args)
    {
        var (code, output, error) = Run(args);

        Assert.Equal(1, code);
        Assert.Contains($"SF2 host failed to start: ArgumentException: {message}", error);
        Assert.DoesNotContain("SMOKE", output);
    }

    [Fact]
    public void ARomThatIsNotTheSupportedImageIsRefusedByNameWithExitCode1()
    {
        string rom = Path.Combine(StandIn.Folder(), "not the game.gen");
        File.WriteAllBytes(rom, new byte[0x1000]);

        var (code, output, error) = Run("--frames", "2", "--rom", rom);

        Assert.Equal(1, code);
        Assert.Contains("SF2 host failed to start: ", error);
        Assert.Contains(rom, error);
        // A ROM named on the command line that fails is refused outright, without falling back to
        // the chooser.
        Assert.DoesNotContain("file dialog", output);
    }

    [Fact]
    public void AFramesRunWithoutARomEndsAtTheChooserWithTheSmokeLine()
    {
        var (code, output, error) = Run("--frames", "3");

        Assert.Equal(0, code);
        Assert.Contains("ROM: no ROM found; the file dialog opens.", output);
        Assert.Contains("SMOKE OK: no battle started, 3 frames, the ROM picker is open.", output);
        // A clean chooser run writes nothing to stderr.
        Assert.Empty(error);
    }
}
