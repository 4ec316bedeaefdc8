using System.IO;
using SF2.Import.Compression;
using static SF2.Tests.Import.TestBytes;

namespace SF2.Tests.Import;

public class CompressionTests
{
    static string Times(int count, string word) => string.Concat(Enumerable.Repeat(" " + word, count));

    [Fact]
    public void BasicCompressionDecodesLongwordsLiteralsCopiesAndRepeats()
    {
        // Flag word 0x1C00 = 00 01 1 1: a longword, a literal plus a copy (0x005E: 2 words back,
        // 33 - 30 = 3 words), a repeat of the last word (0x003F: 33 - 31 = 2 times), the terminator.
        byte[] source = Hex("1C00 1234 ABCD 5678 005E 003F 0000 FFFF");

        DecompressedData data = BasicCompression.Decompress(source);

        Assert.Equal(Hex("1234 ABCD 5678 ABCD 5678 ABCD ABCD ABCD"), data.Bytes);
        Assert.Equal(14, data.ConsumedBytes);
    }

    [Fact]
    public void BasicCompressionTakesAZeroEndingAFlagWordAsOneLiteralWord()
    {
        // Flag word 0x3FFE: 00 (a longword), thirteen 1s (repeat twice each), then a 0 as its last
        // bit: one literal word, and the next flag word (0x8000) starts the terminator.
        byte[] source = Hex("3FFE 1234 ABCD" + Times(13, "003F") + " 5678 8000 0000");

        DecompressedData data = BasicCompression.Decompress(source);

        Assert.Equal(Hex("1234 ABCD" + Times(26, "ABCD") + " 5678"), data.Bytes);
        Assert.Equal(38, data.ConsumedBytes);
    }

    [Theory]
    [InlineData("8000 0021", typeof(NotSupportedException))]      // repeat-last-word before any output
    [InlineData("4000 1234 0001", typeof(NotSupportedException))] // copy with offset 0
    [InlineData("4000 1234 0041", typeof(NotSupportedException))] // copy from 2 words back after 1 word
    [InlineData("0000 1234", typeof(InvalidDataException))]       // stream ends inside a longword
    public void BasicCompressionRefusesStreamsThatReadOutsideTheOutputOrSource(string hex, Type error)
    {
        Assert.Throws(error, () => BasicCompression.Decompress(Hex(hex)));
    }

    [Fact]
    public void StackCompressionDecodesHistoryWordsAndABackCopy()
    {
        byte[] source = Bits(
            "11110011 0 0 0"      // command word 0x3000: two words, then copies
            + " 00 01 01 100"     // 0x0102 from the identity history, moving each nibble to the front
            + " 01 00 00 11100"   // 0x0005: history [2,0,1,3,4,5..], then index 5
            + " 00000000010 0001" // copy 2 words back, length 2 + 2 + 1 = 5
            + " 00000000000");    // distance 0 ends the stream

        DecompressedData data = StackCompression.Decompress(source);

        Assert.Equal(Hex("0102 0005 0102 0005 0102 0005 0102"), data.Bytes);
        Assert.Equal(8, data.ConsumedBytes);
    }

    [Theory]
    [InlineData("101", 0x3333)]
    [InlineData("110", 0x4444)]
    [InlineData("111 10", 0x7777)]
    [InlineData("111 11 10", 0xAAAA)]
    [InlineData("111 11 11 10", 0xDDDD)]
    [InlineData("111 11 11 11 0", 0xEEEE)]
    [InlineData("111 11 11 11 1", 0xFFFF)]
    public void StackCompressionHistoryIndexCodes(string firstNibble, int word)
    {
        // Command word 0x4000 (one word, then the end); the word's first nibble is the index under
        // test, and the three after it are index 0, the nibble just moved to the front.
        byte[] source = Bits("110 0 0 0 " + firstNibble + " 00 00 00 00000000000");

        Assert.Equal(new[] { (byte)(word >> 8), (byte)word }, StackCompression.Decompress(source).Bytes);
    }

    [Theory]
    [InlineData("1110 0 0 0 00000000001 1", typeof(NotSupportedException))] // copy before any output
    [InlineData("1110 0 0 0", typeof(InvalidDataException))]                // ends before the copy's distance
    public void StackCompressionRefusesBrokenStreams(string bits, Type error)
    {
        Assert.Throws(error, () => StackCompression.Decompress(Bits(bits)));
    }

    [Fact]
    public void MapLayoutDecodesNewBlocksHistoriesExplicitBlocksAndRuns()
    {
        byte[] stream = Bits(
            "00 00"                         // new block 3, no flags
            + " 00 01"                      // new block 4, flags 0xC000
            + " 1 0 0"                      // above history (the row-0 key), second word: 0x0003
            + " 1 0"                        // left history of block 3, its only word: 0xC004
            + " 1 1 1 010 100"              // explicit block 2 in 3 bits, flags 0x4000
            + " 01 00000 1 11011 1"         // run of 32 + 27 = 59 from the left, to the row's end
            + " 1 011 01"                   // both histories empty: explicit block 3, flags 0xC000
            + " 1 0"                        // left history of block 3: 0xC004
            + " 1 0 0"                      // left history of block 4, [0x4002, 0x0003]: its second word
            + " 1 1 0"                      // not the left history; the history under 0xC004 above: 0xC004
            + " 01 00000 1 11100 1"         // run of 32 + 28 = 60 from the left
            + " 01 00000000000 1 11110000000 0"); // run of 2048 + 1920 copying the row above
        byte[] rom = [0xFF, 0xFF, .. stream];

        MapLayoutStream layout = MapLayoutData.Decode(rom, 2);

        ushort[] row0 = [0x0003, 0xC004, 0x0003, 0xC004, .. Enumerable.Repeat((ushort)0x4002, 60)];
        ushort[] row1 = [0xC003, 0xC004, 0x0003, .. Enumerable.Repeat((ushort)0xC004, 61)];
        Assert.Equal(row0.Concat(Enumerable.Repeat(row1, 63).SelectMany(r => r)), layout.Words);
        Assert.Equal(12, layout.CompressedLength);
    }

    [Theory]
    [InlineData("0110", 2, typeof(NotSupportedException))]                                // run from above in the first row
    [InlineData("0000 01 000000000000 1 000000000000 1", 2, typeof(InvalidDataException))] // run of 4096 after one cell
    [InlineData("01 0000000000000", 2, typeof(InvalidDataException))]                     // run length field of 13 bits
    [InlineData("0000", 2, typeof(InvalidDataException))]                                 // stream ends before 4096 cells
    [InlineData("0000", 1, typeof(InvalidDataException))]                                 // odd address
    public void MapLayoutRefusesBrokenStreams(string bits, uint address, Type error)
    {
        byte[] rom = [0, 0, .. Bits(bits)];
        Assert.Throws(error, () => MapLayoutData.Decode(rom, address));
    }

    [Fact]
    public void MapBlocksDecodesEveryCommandAfterTheBuiltIns()
    {
        // The last built-ins are 0x34E, 0x34F, 0xB4E.
        byte[] stream = Bits(
            "00000000001001"                // 9 commands
            + " 11 0 0 00010 1"             // new: flags kept from 0xB4E (0x0800), 0xB4E - 2 -> 0xB4C
            + " 11 1 000 1 111100111 0"     // new: no flags, absolute 487 -> (974 - 384) + 0x100 = 0x34E
            + " 01"                         // 0x34E has no bit 11: next tile 0x34F
            + " 00"                         // repeat 0x34F
            + " 101"                        // history below: tile three back is 0x34E -> 0xB4C
            + " 100"                        // history right of 0xB4C -> 0x34E
            + " 11 1 111 1 000100000"       // new: flags 0x9800, absolute 32 -> 0x120
            + " 01"                         // 0x9920 has bit 11: previous tile 0x991F
            + " 11 0 0 00101 0");           // new: flags 0x9800 kept, +5 -> 0x9924
        byte[] rom = [1, 2, 3, 4, .. stream];

        MapBlockStream blocks = MapBlocks.Decode(rom, 4);

        ushort[] decoded = [0xB4C, 0x34E, 0x34F, 0x34F, 0xB4C, 0x34E, 0x9920, 0x991F, 0x9924];
        Assert.Equal(decoded, blocks.Tiles[MapBlocks.BuiltInTiles..]);
        Assert.Equal(36, blocks.Tiles.Length);
        Assert.Equal(10, blocks.CompressedLength);
    }

    [Theory]
    [InlineData("00000000000001 100", 2, typeof(NotSupportedException))] // history entry never written
    [InlineData("00000000001001 00", 2, typeof(InvalidDataException))]   // stream ends after one of nine commands
    [InlineData("00000000000001 00", 1, typeof(InvalidDataException))]   // odd address
    public void MapBlocksRefusesBrokenStreams(string bits, uint address, Type error)
    {
        byte[] rom = [0, 0, .. Bits(bits)];
        Assert.Throws(error, () => MapBlocks.Decode(rom, address));
    }
}
