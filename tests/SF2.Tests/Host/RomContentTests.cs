using SF2.Host;

namespace SF2.Tests.Host;

public class RomContentTests
{
    [Fact]
    public void AnImageThatIsNotTheSupportedOneIsRefusedWithItsSizeAndHash()
    {
        var image = new byte[0x20_0000];

        Assert.False(RomContent.IsSupported(image));
        var refused = Assert.Throws<InvalidDataException>(() => RomContent.Load(image, 1));
        Assert.StartsWith("Unsupported ROM in memory (2097152 bytes): sha256 ", refused.Message);
        Assert.Contains("expected ", refused.Message);
    }

    [Fact]
    public void AFileIsRefusedBeforeAnythingIsImported()
    {
        string folder = StandIn.Folder();
        string path = Path.Combine(folder, "other.gen");
        File.WriteAllBytes(path, new byte[0x10_0000]);

        Assert.False(RomContent.IsSupported(path));
        Assert.Throws<InvalidDataException>(() => RomContent.Load(path, 1));
        Assert.Throws<FileNotFoundException>(() => RomContent.Load(Path.Combine(folder, "missing.gen"), 1));
    }
}
