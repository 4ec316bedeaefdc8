using System.IO;
using SF2.Core.Text;
using SF2.Import.Text;

namespace SF2.Tests.Import;

public class TextTests
{
    // Tree X, what may follow 0xFE (a string's start), 0xEF, 0xFC, 0xFD and 0x60:
    // ((05 EF) ((FC FD) (60 FE))), codes 05=00 EF=01 FC=100 FD=101 60=110 FE=111. Its leaves lie
    // before its offset (6) in reverse, its shape after it, a 0 per node and a 1 per leaf:
    // 0 0 1 1 0 0 1 1 0 1 1 -> 33 60.
    // Tree Y, what may follow 0x05: (EF FE), codes EF=0 FE=1; leaves FE EF, offset 10, shape 0 1 1 -> 60.
    static readonly byte[] TreeData = [0xFE, 0x60, 0xFD, 0xFC, 0xEF, 0x05, 0x33, 0x60, 0xFE, 0xEF, 0x60];

    static HuffmanTrees Trees(ushort afterGlyph5 = 10, ushort x = 6, byte[]? data = null)
    {
        ushort[] offsets = Enumerable.Repeat(HuffmanTrees.NoTree, 255).ToArray();
        foreach (byte symbol in new byte[] { 0xFE, 0xEF, 0xFC, 0xFD, 0x60 })
            offsets[symbol] = x;
        offsets[0x05] = afterGlyph5;
        return new HuffmanTrees(offsets, data ?? TreeData);
    }

    static List<TextToken> Decode(HuffmanTrees trees, params byte[] encoded) =>
        TextSymbols.ReadTokens(new HuffmanDecoder(trees, encoded).Next);

    [Fact]
    public void AStringDecodesThroughTheTreeOfEachPreviousSymbol()
    {
        // 05 EF FC 60 FD 05 EF 60 FE: 00 0 100 110 101 00 0 110 111, bits carried across bytes.
        List<TextToken> tokens = Decode(Trees(), 0x13, 0x51, 0xB8);

        Assert.Equal(
            [
                new GlyphToken(0x05), new ControlToken(TextControl.NewLine), new RosterNameToken(0x60),
                new ColorToken(0x05), new ControlToken(TextControl.NewLine), new UnmappedSymbolToken(0x60),
            ],
            tokens);
    }

    [Theory]
    [InlineData(0x00, 10)]            // 05 EF 05 EF 05, then the data ends before the terminator
    [InlineData(0x9C, 10)]            // 100 111: a roster name whose parameter is the terminator
    [InlineData(0x00, HuffmanTrees.NoTree)] // 05, which has no tree, so nothing may follow it
    public void MalformedStringsAreRefused(byte encoded, ushort afterGlyph5)
    {
        Assert.Throws<InvalidDataException>(() => Decode(Trees(afterGlyph5), encoded));
    }

    [Fact]
    public void ATreeOutsideTheTreeDataIsRefused()
    {
        // An offset past the data is refused at once; a tree whose shape runs past it, when read.
        Assert.Throws<InvalidDataException>(() => Trees(x: (ushort)TreeData.Length));
        Assert.Throws<InvalidDataException>(() => Decode(Trees(HuffmanTrees.NoTree, data: TreeData[..7]), 0xE0));
    }
}
