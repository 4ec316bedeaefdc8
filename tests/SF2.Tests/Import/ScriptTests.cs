using SF2.Core.Script;
using SF2.Import;
using SF2.Import.Script;
using static SF2.Tests.Import.TestBytes;

namespace SF2.Tests.Import;

public class ScriptTests
{
    // A map script at $100 using every command slot, ending in a jump to a second segment at $400;
    // entity lists at $500 (with the main entity's start) and $540, a walk path at $580. It names
    // actscripts at $45400 and $45500 and holds an inline actscript at $16E.
    const string Segment0 = """
        0000 05 03   0001 05 03 0102 0203   0002 06 01   0003 06 01 0011 0022   0004 0123   0005 0042
        0006   0007 11 22 33 01   0008 8003   0009   000A 0004 CD56   000A 0001 2345
        000C 0123 0000 0400   000D 0124 0000 0400   000E 0005 0000 0400   000F 0006 0000 0400
        0010 0100 FFFF   0011   0012 0003   0013 0021
        0014 07 FF 0022 0001 0034 0004 51FC 8080   0015 08 00 0004 5400
        0016 0009   0017 01 02 03 04   0018 0001 0020   0019 01 0A 0B 02   001A 0002 0033   001B 0002
        001C 0002   001D 01 02   001E   001F 0003   0020   0021 0003   0022 0004 0005   0023 04 03
        0024 0004   0025 0004 0005   0026 0004   0027 0004   0028 0004 0001   0029 8005 0010 0011
        002A 0004   002B 0004 01 02 03 04   002C 0207 0003 0001   002D 05 FF 00 02 03 FE 80 80
        002E 0004   002F 0004 FFFF   0030 0004   0031 0004 0005   0032 0010 0020   0033 0003
        0034 01 02 03 04 05 06   0035 06 05 04 03 02 01   0036   0037 0010 0001 0002
        0039 003A 003B 003C 003D 003E 003F 0040   0041 0010   0042 0000 0500   0043 0001 0002
        0044 0000 0540   0045 0002   0046 0001 0002   0047 0003 0004   0048 0005 0006 0007
        0049 0008 0009 000A   004A 004B   0050 0004 0002   0051 0004   0052 0004 0005   0053 0004 0001
        0054 0004 FFFF   0055   0056 0004   80C8   000B 0000 0400
        """;

    /// <summary>The map script laid into an address space of the given length.</summary>
    static byte[] MapScript(int length)
    {
        byte[] space = new byte[length];
        Hex(Segment0).CopyTo(space, 0x100);
        Hex("000C 0001 0000 0100 FFFF").CopyTo(space, 0x400);
        // X Y facing sprite, then an actscript address, a random walk (FF) or tag 80 + a walk path.
        Hex("0001 0002 0003  05 06 01 10 0004 5400  07 08 02 11 FF 01 02 03  09 0A 03 12 80 00 05 80  FFFF").CopyTo(space, 0x500);
        Hex("01 02 03 04 0004 5500 FFFF").CopyTo(space, 0x540);
        Hex("00 01 02 03 80").CopyTo(space, 0x580);
        return space;
    }

    [Fact]
    public void AMapScriptDecodesAndEncodesBackToItsBytes()
    {
        byte[] rom = MapScript(0x600);

        DecodedScripts decoded = new ScriptDecoder(new RomImage(rom)).Decode([("main", 0x100)]);
        var encoder = new ScriptEncoder(decoded);

        Assert.Equal(2, decoded.Set.Segments.Count);
        foreach (ScriptSegment segment in decoded.Set.Segments)
        {
            byte[] bytes = encoder.Encode(segment);
            Assert.Equal(rom.AsSpan((int)decoded.SegmentBases[segment.Id], bytes.Length).ToArray(), bytes);
        }
        Assert.Equal(2, decoded.Set.EntityLists.Count);
        foreach (EntityList list in decoded.Set.EntityLists)
        {
            byte[] bytes = encoder.Encode(list);
            Assert.Equal(rom.AsSpan((int)decoded.EntityListBases[list.Label.Id], bytes.Length).ToArray(), bytes);
        }
        // The packed words mean what they say, not only what they re-encode to.
        var commands = decoded.Set.Segments[0].Lines.Select(l => l.Command).ToList();
        Assert.Contains(new JoinForce(3, true), commands);
        Assert.Contains(new SetEntityDestination(5, 0x10, 0x11, false), commands);
        Assert.Contains(new FollowEntity(7, 3, 1, 2), commands);
        Assert.Contains(new Wait(200), commands);
    }

    [Theory]
    [InlineData("005A")]                         // beyond the 90-slot table
    [InlineData("8100")]                         // a wait word with bit 8 set
    [InlineData("0010 0001 0001")]               // a set/clear word that is neither 0 nor FFFF
    [InlineData("002D 01 00 80 81")]             // an action list ended by other than 8080
    [InlineData("002D 01 00 10 00 8080")]        // an action op with bit 4 set
    [InlineData("000B 0000 0102 FFFF")]          // a jump into the middle of itself
    [InlineData("0044 0000 0108 FFFF FF00")]     // an entity list ended by FF00
    [InlineData("0004 00")]                      // a command cut off by the end of the image
    public void TheScriptDecoderRefusesWhatItCouldNotEncodeBack(string hex)
    {
        byte[] rom = [.. new byte[0x100], .. Hex(hex)];
        Assert.Throws<NotSupportedException>(() => new ScriptDecoder(new RomImage(rom)).Decode([("main", 0x100)]));
    }

    // The actscript decoder always starts from its well-known entries (the lowest $44E3E, the
    // highest $46266), so its tests place the scripts in an address space that reaches past them,
    // with a branch to itself at each entry.
    static byte[] ActscriptSpace()
    {
        byte[] space = MapScript(0x46270);
        foreach (uint entry in new[] { ActscriptDecoder.EasIdle, ActscriptDecoder.EasWalking, ActscriptDecoder.EasJump,
                     ActscriptDecoder.EasJumpLeft, ActscriptDecoder.EasJumpRight, ActscriptDecoder.EasLeftRightMoveLoop,
                     ActscriptDecoder.EasRightLeftMoveLoop, ActscriptDecoder.EasInit, ActscriptDecoder.EasControlledCharacter })
            Hex("0030 0000").CopyTo(space, entry);
        return space;
    }

    [Fact]
    public void TheActscriptsAMapScriptNamesDecodeAndEncodeBackToTheirBytes()
    {
        byte[] rom = ActscriptSpace();
        // Every command: the wait at $45400, the commands with operands through $23, a branch back
        // to $45400, two branches forward to the jump at $454B2, which goes to $45500; there a
        // branch back to $45400.
        Hex("""
            0000 0010   0001   0002   0003 0005 FFFE 0002   0004 FFF0 0010   0005 0010 0020
            0006 0001 0002 0003   0007   0008   0009 0001 FFFF   000A   000B 0002   000C FFFF 0003
            000D 0004   000E 0004 0001 FFFE   000F 0004   0010 01 02   0011 03 04   0012 05 06   0013 07 08
            0014 0001   0015 0002   0016 0003   0017 0004   0018 0005   0019 0006   001A 0007   001B 0008
            001C 0009   001D 000A   001E 000B   001F 000C   0020 000D   0021 000E   0022 000F   0023 0010
            0031 0001 FF66   0032 0002 0012   0033 0003 000C   0040   0041 0007   0034 0004 5500
            """).CopyTo(rom, 0x45400);
        Hex("0030 FF00").CopyTo(rom, 0x45500);
        var image = new RomImage(rom);

        DecodedScripts scripts = new ScriptDecoder(image).Decode([("main", 0x100)]);
        DecodedActscripts decoded = new ActscriptDecoder(image).Decode(scripts);

        ActscriptProgram program = decoded.Library.Program;
        uint AddressOf(ActLabel label) => decoded.LineAddresses[program.Position(label)];
        for (int line = 0; line < program.Lines.Count; line++)
        {
            uint at = decoded.LineAddresses[line];
            byte[] bytes = ActscriptEncoder.Encode(program.Lines[line].Command, at, AddressOf);
            Assert.Equal(rom.AsSpan((int)at, bytes.Length).ToArray(), bytes);
        }
        // The script's references led to the actscripts: the named one, the one reached only by
        // the jump, the inline one, and the walk path.
        Assert.Equal(0x45400u, AddressOf(decoded.Library.Entry(new ActscriptRef(0))));
        Assert.Contains(0x45500u, decoded.LineAddresses);
        Assert.Equal(0x16Eu, AddressOf(decoded.Library.InlineStarts.Values.Single()));
        WalkPathRef path = decoded.Library.WalkPaths.Single();
        Assert.Equal(Hex("00 01 02 03 80"), ActscriptEncoder.Encode(decoded.Library.WalkPath(path)));
        Assert.Equal(new ActFollow(5, -2, 2), program.Lines[decoded.LineAt(0x45408)].Command);
    }

    [Theory]
    [InlineData(0x45400u, "0024")]           // a slot the table sends to "go to next entity"
    [InlineData(0x45400u, "0042")]           // beyond the command table
    [InlineData(0x45400u, "0030 0002")]      // a branch into the middle of itself
    [InlineData(0x4626Cu, "0003 0001")]      // a command cut off by the end of the image
    public void TheActscriptDecoderRefusesBrokenCommands(uint root, string hex)
    {
        byte[] rom = ActscriptSpace();
        Hex(hex).CopyTo(rom, root);
        Assert.Throws<NotSupportedException>(() => new ActscriptDecoder(new RomImage(rom)).Decode([root]));
    }
}
