/*
 * Turns actscript commands and walk paths into rom bytes, and gives each command's byte length
 * ahead of time. A caller can use Size to lay commands out at addresses before any label is
 * resolved. Encode then writes the Index word and appends the operands chosen by the command's
 * type, through a small Writer passed by reference. Label operands are resolved through the
 * caller's addressOf callback, so every label a command refers to needs an address before that
 * command is encoded. Size and Encode handle the same command types, and both throw
 * NotSupportedException for any other.
 */
using SF2.Core.Script;

namespace SF2.Import.Script;

/// <summary>
/// Writes actscript commands in their rom form: a big-endian command word followed by the operands.
/// Branch targets are written relative to the command's own address, a jump target as an absolute long.
/// </summary>
public static class ActscriptEncoder
{
    /// <summary>
    /// Needs no label addresses, so it can run before layout is known. The count is the 2-byte
    /// command word plus the operand bytes; for example ActFollow is 2 + three words = 8, and
    /// ActJump is 2 + a 4-byte long = 6. Any change to an Encode case must be matched here, or
    /// every later address in the layout shifts.
    /// </summary>
    public static int Size(ActCommand command) => command switch
    {
        ActWaitDestination or ActControlCharacter or ActControlRaft or ActControlCaravan or ActUpdateSprite or ActCheckMapBlockCopy => 2,
        ActFollow or ActWalkRandomly or ActMoveEntityFacingRelative => 8,
        ActMoveRelative or ActMoveAbsolute or ActMoveFacingRelative or ActSetPosition or ActBranchIfFlagSet or ActBranchIfFlagClear
            or ActRandomBranch or ActJump => 6,
        ActClonePosition or ActWaitOtherDestination or ActWait or ActSetSpriteSize or ActSetSpeed or ActSetAccelerationFactors
            or ActActivateAcceleration or ActActivateDeceleration or ActSetMotion or ActSetAutoFacing or ActSetEntityNumber
            or ActSetSprite or ActSetObstructable or ActSetMapCollidable or ActSetEntityCollidable or ActSetOrientation
            or ActSetTransparency or ActSetGhost or ActSetAnimationSpeedX2 or ActSetResizable or ActSetImmersed or ActSetFlagA4
            or ActSetFacing or ActPlaySound or ActBranch or ActPass => 4,
        _ => throw new NotSupportedException($"no encoding for {command}"),
    };

    /// <summary>
    /// Branch offsets are measured from address, which is where this command's first byte will sit,
    /// so the same branch encoded at a different address gives different bytes. addressOf is only
    /// consulted by commands that carry a label.
    /// </summary>
    public static byte[] Encode(ActCommand command, uint address, Func<ActLabel, uint> addressOf)
    {
        var writer = new Writer { Bytes = [], AddressOf = addressOf, Address = address };
        // The command word comes first for every type; its high byte is written before its low
        // byte.
        WriteWord(command.Index, ref writer);

        switch (command)
        {
            // These commands carry no operands, so their encoding is just the 2-byte command word.
            case ActWaitDestination or ActControlCharacter or ActControlRaft or ActControlCaravan or ActUpdateSprite or ActCheckMapBlockCopy:
                break;
            case ActWait c:
                WriteWord(c.Frames, ref writer);
                break;
            case ActFollow c:
                WriteWord(c.Entity, ref writer);
                WriteWord(c.X, ref writer);
                WriteWord(c.Y, ref writer);
                break;
            case ActMoveRelative c:
                WriteWord(c.X, ref writer);
                WriteWord(c.Y, ref writer);
                break;
            case ActMoveAbsolute c:
                WriteWord(c.X, ref writer);
                WriteWord(c.Y, ref writer);
                break;
            case ActWalkRandomly c:
                WriteWord(c.CenterX, ref writer);
                WriteWord(c.CenterY, ref writer);
                WriteWord(c.Range, ref writer);
                break;
            case ActMoveFacingRelative c:
                WriteWord(c.Rotation, ref writer);
                WriteWord(c.Distance, ref writer);
                break;
            case ActSetSpriteSize c:
                WriteWord(c.Size, ref writer);
                break;
            case ActSetPosition c:
                WriteWord(c.X, ref writer);
                WriteWord(c.Y, ref writer);
                break;
            case ActClonePosition c:
                WriteWord(c.Entity, ref writer);
                break;
            case ActMoveEntityFacingRelative c:
                WriteWord(c.Entity, ref writer);
                WriteWord(c.Rotation, ref writer);
                WriteWord(c.Distance, ref writer);
                break;
            case ActWaitOtherDestination c:
                WriteWord(c.Entity, ref writer);
                break;
            case ActSetSpeed c:
                // Speed and acceleration operands are single bytes, and only the low 8 bits of
                // each value survive. Two of them fill one word, which is why these commands are 4
                // bytes like the one-word setters.
                WriteByte(c.X, ref writer);
                WriteByte(c.Y, ref writer);
                break;
            case ActSetAccelerationFactors c:
                WriteByte(c.X, ref writer);
                WriteByte(c.Y, ref writer);
                break;
            case ActActivateAcceleration c:
                WriteByte(c.X, ref writer);
                WriteByte(c.Y, ref writer);
                break;
            case ActActivateDeceleration c:
                WriteByte(c.X, ref writer);
                WriteByte(c.Y, ref writer);
                break;
            case ActSetMotion c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetAutoFacing c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetEntityNumber c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetSprite c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetObstructable c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetMapCollidable c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetEntityCollidable c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetOrientation c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetTransparency c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetGhost c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetAnimationSpeedX2 c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetResizable c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetImmersed c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetFlagA4 c:
                WriteWord(c.Value, ref writer);
                break;
            case ActSetFacing c:
                WriteWord(c.Value, ref writer);
                break;
            case ActPlaySound c:
                WriteWord(c.Sound, ref writer);
                break;
            case ActBranch c:
                WriteOffset(c.To, ref writer);
                break;
            case ActBranchIfFlagSet c:
                WriteWord(c.Flag, ref writer);
                WriteOffset(c.To, ref writer);
                break;
            case ActBranchIfFlagClear c:
                WriteWord(c.Flag, ref writer);
                WriteOffset(c.To, ref writer);
                break;
            case ActRandomBranch c:
                // The Unused word is still emitted, which keeps ActRandomBranch at 6 bytes with
                // the same layout as the flag branches.
                WriteWord(c.Unused, ref writer);
                WriteOffset(c.To, ref writer);
                break;
            case ActJump c:
            {
                // The jump target is absolute and split into a high word and a low word. For
                // example, 0x0004CD56 becomes 0x0004 then 0xCD56, which is written as bytes 00 04
                // CD 56.
                var target = writer.AddressOf(c.To);
                WriteWord((int)(target >> 16), ref writer);
                WriteWord((int)(target & 0xFFFF), ref writer);
                break;
            }
            case ActPass c:
                WriteWord(c.Operand, ref writer);
                break;
            default:
                throw new NotSupportedException($"no encoding for {command}");
        }

        return [.. writer.Bytes];
    }

    /// <summary>
    /// A walk path has no command word: it is one byte per direction followed by the terminator
    /// byte. An empty Directions list yields just the terminator.
    /// </summary>
    public static byte[] Encode(WalkPath path)
    {
        var bytes = path.Directions.Select(d => (byte)d).ToList();
        bytes.Add((byte)path.Terminator);
        return [.. bytes];
    }

    /// <summary>
    /// The byte cast keeps only the low 8 bits; for example 0x1234 is written as 0x34.
    /// </summary>
    private static void WriteByte(int value, ref Writer writer) => writer.Bytes.Add((byte)value);

    /// <summary>
    /// Writes big-endian, high byte first: 0x1234 becomes 12 34, and -1 becomes FF FF.
    /// </summary>
    private static void WriteWord(int value, ref Writer writer)
    {
        WriteByte(value >> 8, ref writer);
        WriteByte(value, ref writer);
    }

    /// <summary>
    /// The difference is computed in uint, then cast to int, and only its low 16 bits are written,
    /// giving a signed 16-bit displacement. For a command at 0x45000, a label at 0x45010 gives 00
    /// 10. A label at 0x44FF0 wraps to 0xFFFFFFF0, which is -16 and is written as FF F0.
    /// </summary>
    private static void WriteOffset(ActLabel to, ref Writer writer) => WriteWord((int)(writer.AddressOf(to) - writer.Address), ref writer);

    /// <summary>
    /// Carries the output list, the label resolver and the command's start address. It is passed by
    /// ref so every helper works on the one instance.
    /// </summary>
    private struct Writer
    {
        public List<byte> Bytes;
        public Func<ActLabel, uint> AddressOf;
        /// <summary>
        /// This is the start of the command, not the current write position, so offsets are
        /// measured from the command word rather than from the operand being written.
        /// </summary>
        public uint Address;
    }
}
