/*
 * Decodes actscript bytecode from the ROM by following control flow from a set of root addresses:
 * named actscripts, inline actscripts embedded in script commands, the well-known entries and any
 * extra roots. Each root gets a label, and that pushes its address onto a work stack. The decode
 * loop reads commands straight on from each popped address until a command ends the flow or the
 * next address is already decoded. Branch and jump commands create labels for their targets while
 * they are read, which feeds the stack. The decoded commands are then laid out in address order,
 * checked to be contiguous, and returned together with the address maps the caller needs.
 */
using SF2.Core.Script;

namespace SF2.Import.Script;

/// <summary>
/// Decodes the ACTSCRIPT section into an actscript library.
/// Decoding starts from the script entries the scripts name and the
/// well-known entries, and follows the flow of control from there.
/// A jump into the middle of a decoded command is a decoding error.
/// </summary>
public sealed class ActscriptDecoder(RomImage rom)
{
    /// <summary>
    /// Well-known entry address in the actscript section.
    /// </summary>
    public const uint EasIdle = 0x451FC;

    /// <inheritdoc cref="EasIdle"/>
    public const uint EasWalking = 0x45054;

    /// <inheritdoc cref="EasIdle"/>
    public const uint EasJump = 0x45E44;

    /// <inheritdoc cref="EasIdle"/>
    public const uint EasJumpLeft = 0x45E6C;

    /// <inheritdoc cref="EasIdle"/>
    public const uint EasJumpRight = 0x45E94;

    /// <inheritdoc cref="EasIdle"/>
    public const uint EasLeftRightMoveLoop = 0x46246;

    /// <inheritdoc cref="EasIdle"/>
    public const uint EasRightLeftMoveLoop = 0x46266;

    /// <inheritdoc cref="EasIdle"/>
    public const uint EasInit = 0x460CE;

    /// <inheritdoc cref="EasIdle"/>
    public const uint EasControlledCharacter = 0x44E3E;

    /// <summary>
    /// Command words below this value that have no case are reported as table slots, and larger
    /// ones as lying beyond the command table.
    /// </summary>
    private const int Slots = 0x42;

    /// <summary>
    /// Maps each decoded command's start address to the command and the address just after its
    /// operands; this also serves as the visited set for the decode loop.
    /// </summary>
    private readonly Dictionary<uint, (ActCommand Command, uint Next)> _commands = [];
    /// <summary>
    /// Label ids are taken from this dictionary's count when a label is created, so ids run 0, 1,
    /// 2… in creation order.
    /// </summary>
    private readonly Dictionary<uint, ActLabel> _labels = [];
    private readonly Stack<uint> _work = [];
    /// <summary>
    /// Holds the half-open range start..end of every decoded command, which Cover tests for
    /// overlaps.
    /// </summary>
    private readonly SortedDictionary<uint, uint> _covered = [];

    /// <summary>
    /// Decodes the program. Every actscript the scripts name, every inline
    /// actscript and the well-known entries are roots;
    /// <paramref name="extraRoots"/> adds more. Walk paths are read as well.
    /// </summary>
    public DecodedActscripts Decode(DecodedScripts? scripts, IEnumerable<uint>? extraRoots = null)
    {
        return this.DecodeCore(scripts, extraRoots);
    }

    /// <inheritdoc cref="Decode(DecodedScripts?, IEnumerable{uint}?)"/>
    public DecodedActscripts Decode(IEnumerable<uint> roots)
    {
        // The well-known entries are still added as roots, but there are no named actscripts,
        // inline actscripts or walk paths.
        return this.DecodeCore(null, roots);
    }

    private DecodedActscripts DecodeCore(DecodedScripts? scripts, IEnumerable<uint>? extraRoots)
    {
        var named = new Dictionary<ActscriptRef, ActLabel>();
        var inlines = new Dictionary<(int Segment, int Line), ActLabel>();
        var inlineCalls = new Dictionary<(int Segment, int Line), uint>();
        var inlineEnds = new Dictionary<(int Segment, int Line), uint>();
        if (scripts != null)
        {
            // Named actscripts are taken in ascending id order so that label ids are assigned in a
            // deterministic order.
            foreach (var (id, address) in scripts.ActscriptAddresses.OrderBy(p => p.Key))
            {
                named[new ActscriptRef(id)] = this.LabelFor(address);
            }

            foreach (var segment in scripts.Set.Segments)
            {
                // Line addresses are rebuilt by summing encoded sizes from the segment base, so
                // they match the layout the encoder produces.
                var address = scripts.SegmentBases[segment.Id];
                for (var i = 0; i < segment.Lines.Count; i++)
                {
                    var command = segment.Lines[i].Command;
                    var size = ScriptEncoder.Size(command);
                    if (command is SetEntityActscriptInline)
                    {
                        // The inline actscript begins 4 bytes into the script command. For a
                        // command at 0x1000 of size 0x20, the actscript starts at 0x1004 and the
                        // command ends at 0x1020.
                        var start = address + 4;
                        inlines[(segment.Id, i)] = this.LabelFor(start);
                        inlineCalls[(segment.Id, i)] = start;
                        inlineEnds[(segment.Id, i)] = address + (uint)size;
                    }

                    address += (uint)size;
                }
            }
        }

        // An address that is already labelled reuses its label, so a well-known entry that is also
        // a named actscript shares a single label.
        var well = new ActscriptWellKnown(
            this.LabelFor(EasIdle),
            this.LabelFor(EasWalking),
            this.LabelFor(EasJump),
            this.LabelFor(EasJumpLeft),
            this.LabelFor(EasJumpRight),
            this.LabelFor(EasLeftRightMoveLoop),
            this.LabelFor(EasRightLeftMoveLoop),
            this.LabelFor(EasInit),
            this.LabelFor(EasControlledCharacter));

        // Extra roots only need labels; these put them on the work stack, and they show up in the
        // program without a name.
        foreach (var root in extraRoots ?? [])
        {
            this.LabelFor(root);
        }

        var paths = new Dictionary<WalkPathRef, WalkPath>();
        if (scripts != null)
        {
            // Walk paths are plain data read directly, outside the work stack.
            foreach (var (id, address) in scripts.WalkPathAddresses.OrderBy(p => p.Key))
            {
                paths[new WalkPathRef(id)] = this.ReadWalkPath(address);
            }
        }

        while (this._work.Count > 0)
        {
            var at = this._work.Pop();
            // Decoding stops early when it falls through into code that is already decoded, so
            // each address is read only once.
            while (!this._commands.ContainsKey(at))
            {
                var (command, next) = this.ReadCommand(at);
                // Overlaps are checked before the command is recorded, because _covered and
                // _commands have to hold the same set of commands.
                this.Cover(at, next, command);
                this._commands[at] = (command, next);
                if (command.EndsFlow)
                {
                    break;
                }

                at = next;
            }
        }

        // Every label must land on the start of a decoded command.
        foreach (var (address, label) in this._labels)
        {
            if (!this._commands.ContainsKey(address))
            {
                throw new NotSupportedException(
                    $"actscript label {label.Id} at ${address:X}: the address is not a command boundary");
            }
        }

        var lines = new List<ActLine>();
        var addresses = new List<uint>();
        var expected = 0u;
        foreach (var (address, (command, end)) in this._commands.OrderBy(c => c.Key))
        {
            // A command that does not end the flow must be followed directly by its fall-through
            // command. If a command at 0x45000 has Next 0x45004, the next entry has to start at
            // 0x45004.
            if (lines.Count > 0 && !lines[^1].Command.EndsFlow && address != expected)
            {
                throw new NotSupportedException(
                    $"actscript command at ${expected:X} falls into data that was not decoded");
            }

            // Each address maps to at most one label, so a line carries either one label or none.
            lines.Add(new ActLine(this._labels.TryGetValue(address, out var label) ? [label] : [], command));
            addresses.Add(address);
            expected = end;
        }

        var program = new ActscriptProgram(lines);
        var library = new ActscriptLibrary(program, named, inlines, paths, well);
        // Position gives the line index of a label, and the addresses list runs in parallel with
        // the lines, so it yields each entry's ROM address.
        var entryAddresses = named.ToDictionary(
            p => p.Key,
            p => addresses[program.Position(p.Value)]);
        var pathAddresses = scripts == null
            ? new Dictionary<WalkPathRef, uint>()
            : scripts.WalkPathAddresses.ToDictionary(p => new WalkPathRef(p.Key), p => p.Value);
        return new DecodedActscripts(library, addresses, entryAddresses, pathAddresses, inlineCalls, inlineEnds);
    }

    /// <summary>
    /// Returns the existing label for an address, or creates a new one and queues the address for
    /// decoding; an address is never queued twice.
    /// </summary>
    private ActLabel LabelFor(uint address)
    {
        if (!this._labels.TryGetValue(address, out var label))
        {
            label = new ActLabel(this._labels.Count);
            this._labels[address] = label;
            this._work.Push(address);
        }

        return label;
    }

    /// <summary>
    /// Ranges are half-open. An existing 0x100..0x106 and a new 0x104..0x108 overlap and throw,
    /// while a new 0x106..0x10A only touches the existing range and is accepted.
    /// </summary>
    private void Cover(uint start, uint end, ActCommand command)
    {
        foreach (var (others, stop) in this._covered)
        {
            if (start < stop && others < end)
            {
                throw new NotSupportedException(
                    $"actscript command {command.Index:X2} at ${start:X}..${end:X} overlaps a command decoded at ${others:X}..${stop:X} " +
                    "(a jump into the middle of a command)");
            }
        }

        this._covered[start] = end;
    }

    /// <summary>
    /// The opcode is a big-endian 16-bit word, and Next is the cursor position after the last
    /// operand.
    /// </summary>
    private (ActCommand Command, uint Next) ReadCommand(uint address)
    {
        var cursor = new Cursor(rom, address);
        var word = cursor.U16();
        var command = this.Read(cursor, address, word);
        return (command, cursor.Position);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the order of cursor calls inside each constructor
    /// call matches the order of the operand bytes.
    /// </summary>
    private ActCommand Read(Cursor c, uint at, int word)
    {
        switch (word)
        {
            case 0x00:
                return new ActWait(c.U16());
            case 0x01:
                return new ActWaitDestination();
            case 0x02:
                return new ActControlCharacter();
            case 0x03:
                return new ActFollow(c.U16(), c.S16(), c.S16());
            case 0x04:
                return new ActMoveRelative(c.S16(), c.S16());
            case 0x05:
                return new ActMoveAbsolute(c.U16(), c.U16());
            case 0x06:
                return new ActWalkRandomly(c.U16(), c.U16(), c.U16());
            case 0x07:
                return new ActControlRaft();
            case 0x08:
                return new ActControlCaravan();
            case 0x09:
                return new ActMoveFacingRelative(c.U16(), c.S16());
            case 0x0A:
                return new ActUpdateSprite();
            case 0x0B:
                return new ActSetSpriteSize(c.U16());
            case 0x0C:
                return new ActSetPosition(c.S16(), c.S16());
            case 0x0D:
                return new ActClonePosition(c.U16());
            case 0x0E:
                return new ActMoveEntityFacingRelative(c.U16(), c.U16(), c.S16());
            case 0x0F:
                return new ActWaitOtherDestination(c.U16());
            case 0x10:
                return new ActSetSpeed(c.U8(), c.U8());
            case 0x11:
                return new ActSetAccelerationFactors(c.U8(), c.U8());
            case 0x12:
                return new ActActivateAcceleration(c.U8(), c.U8());
            case 0x13:
                return new ActActivateDeceleration(c.U8(), c.U8());
            case 0x14:
                return new ActSetMotion(c.U16());
            case 0x15:
                return new ActSetAutoFacing(c.U16());
            case 0x16:
                return new ActSetEntityNumber(c.U16());
            case 0x17:
                return new ActSetSprite(c.U16());
            case 0x18:
                return new ActSetObstructable(c.U16());
            case 0x19:
                return new ActSetMapCollidable(c.U16());
            case 0x1A:
                return new ActSetEntityCollidable(c.U16());
            case 0x1B:
                return new ActSetOrientation(c.U16());
            case 0x1C:
                return new ActSetTransparency(c.U16());
            case 0x1D:
                return new ActSetGhost(c.U16());
            case 0x1E:
                return new ActSetAnimationSpeedX2(c.U16());
            case 0x1F:
                return new ActSetResizable(c.U16());
            case 0x20:
                return new ActSetImmersed(c.U16());
            case 0x21:
                return new ActSetFlagA4(c.U16());
            case 0x22:
                return new ActSetFacing(c.U16());
            case 0x23:
                return new ActPlaySound(c.U16());

            case 0x30:
                // Relative targets are measured from the start of the branch command, not from the
                // end of its operands.
                return new ActBranch(this.LabelFor(Relative(at, c.S16())));
            case 0x31:
                var setFlag = c.U16();
                return new ActBranchIfFlagSet(setFlag, this.LabelFor(Relative(at, c.S16())));
            case 0x32:
                var clearFlag = c.U16();
                return new ActBranchIfFlagClear(clearFlag, this.LabelFor(Relative(at, c.S16())));
            case 0x33:
                var chance = c.U16();
                return new ActRandomBranch(chance, this.LabelFor(Relative(at, c.S16())));
            case 0x34:
                // The jump target is an absolute 32-bit address.
                return new ActJump(this.LabelFor(c.U32()));

            case 0x40:
                return new ActCheckMapBlockCopy();
            case 0x41:
                return new ActPass(c.U16());

            // Any word without a case is rejected, including gaps such as 0x24–0x2F and 0x35–0x3F.
            default:
                throw new NotSupportedException(
                    $"actscript command {word:X} at ${at:X}: {(word < Slots ? "a slot the table sends to 'go to next entity'" : "beyond the command table")}");
        }
    }

    private static uint Relative(uint at, int offset)
    {
        // A negative offset becomes a large uint, and the unsigned addition wraps, so the offset
        // is in effect subtracted: 0x45100 plus (uint)-4 gives 0x450FC.
        return at + (uint)offset;
    }

    /// <summary>
    /// Bytes 0–3 are directions, a byte with the high bit set ends the path and is kept as its
    /// terminator, and bytes 4–0x7F throw. For example, 01 01 02 FF gives directions [1, 1, 2] with
    /// terminator 0xFF.
    /// </summary>
    private WalkPath ReadWalkPath(uint address)
    {
        var directions = new List<int>();
        var c = new Cursor(rom, address);
        while (true)
        {
            var step = c.U8();
            if ((step & 0x80) != 0)
            {
                return new WalkPath(directions, step);
            }

            if (step > 3)
            {
                throw new NotSupportedException(
                    $"walk path at ${address:X}: direction byte {step} at ${c.Position - 1:X} " +
                    "(the game writes a malformed actscript for it)");
            }

            directions.Add(step);
        }
    }

    /// <summary>
    /// Reads big-endian values from the ROM and advances Position past each byte it reads.
    /// </summary>
    private sealed class Cursor(RomImage rom, uint position)
    {
        public uint Position { get; private set; } = position;

        public int U8()
        {
            // The bounds check is made on every byte, so a multi-byte read fails at the first byte
            // past the end.
            if (this.Position >= rom.Length)
            {
                throw new NotSupportedException($"actscript runs past the end of the ROM at ${this.Position:X}");
            }

            return rom.U8(this.Position++);
        }

        public int U16()
        {
            // The high byte comes first: 0x12 0x34 reads as 0x1234.
            var hi = this.U8();
            return (hi << 8) | this.U8();
        }

        public int S16()
        {
            // Reinterprets the word as signed, so 0xFFFE becomes -2.
            return (short)this.U16();
        }

        public uint U32()
        {
            // Two big-endian words, high word first.
            var hi = (uint)this.U16();
            return (hi << 16) | (uint)this.U16();
        }
    }
}
