using SF2.Host;
using SF2.Host.Options;

namespace SF2.Tests.Host;

[Collection(nameof(StandIn))]
public class HostOptionsTests
{
    /// <summary>A profile folder whose settings.cfg holds <paramref name="lines"/> in the options section.</summary>
    static string Profile(params string[] lines)
    {
        string folder = StandIn.Folder();
        File.WriteAllLines(Path.Combine(folder, HostOptions.FileName), ["[options]", "", .. lines]);
        return folder;
    }

    [Fact]
    public void AFlagWinsOverTheFileForTheSessionAndTheFileKeepsItsOwnValue()
    {
        string profile = Profile("volume=\"3\"", "pacing=\"vsync\"");

        HostOptions.Configure(new Dictionary<string, string> { ["user-data-dir"] = profile, ["volume"] = "7" }, fixedRate: false);

        Assert.Equal(7, HostOptions.State.Volume);
        Assert.True(HostOptions.State.Flagged(OptionKey.Volume));
        Assert.Equal(PacingMode.Vsync, HostOptions.State.Pacing);
        Assert.Equal("3", HostOptions.State.ToSaved()["volume"]);
    }

    [Theory]
    [InlineData("pacing", "warp", "--pacing warp: it is auto, vsync, accumulate, physics.")]
    [InlineData("volume", "11", "--volume 11: it is 0 to 10.")]
    [InlineData("window-scale", "+2", "--window-scale +2: it is 1 to 4.")]
    public void ABadFlagValueIsRefusedWithTheChoices(string flag, string value, string message)
    {
        var args = new Dictionary<string, string> { ["user-data-dir"] = Profile(), [flag] = value };

        var refused = Assert.Throws<ArgumentException>(() => HostOptions.Configure(args, fixedRate: false));

        Assert.Equal(message, refused.Message);
    }
}
