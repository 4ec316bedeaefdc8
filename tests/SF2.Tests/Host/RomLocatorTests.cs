using SF2.Host;

namespace SF2.Tests.Host;

public class RomLocatorTests
{
    static void File(string folder, string name, long bytes)
    {
        using var file = System.IO.File.Create(Path.Combine(folder, name));
        file.SetLength(bytes);
    }

    [Fact]
    public void OnlyRomShapedFilesOfAtLeastAMegabyteNextToTheProgramAreListed()
    {
        string folder = StandIn.Folder();
        File(folder, "game.gen", 0x20_0000);
        File(folder, "copy.BIN", 0x10_0000);
        File(folder, "short.md", 0x10_0000 - 1);
        File(folder, "notes.txt", 0x20_0000);
        Directory.CreateDirectory(Path.Combine(folder, "inner.gen"));

        var locator = new RomLocator(new Dictionary<string, string> { ["rom-search-dir"] = folder });

        Assert.Equal([Path.Combine(folder, "copy.BIN"), Path.Combine(folder, "game.gen")], locator.FilesNextToProgram());
    }

    [Fact]
    public void AChosenPathIsRememberedForTheNextLaunch()
    {
        var args = new Dictionary<string, string> { ["user-data-dir"] = Path.Combine(StandIn.Folder(), "profile") };
        Assert.Null(new RomLocator(args).Remembered());

        new RomLocator(args).Remember("/games/the rom.gen");

        Assert.Equal("/games/the rom.gen", new RomLocator(args).Remembered());
    }
}
