/*
 * Turns decoded map event handler programs back into big-endian 68000 machine code, one byte run
 * per address. Each handler listed in the decode is handled in one of two ways. Native handlers
 * are copied from the ROM unchanged. Scripted handlers are encoded line by line, each at its
 * recorded address and in its recorded form, by the private Encode switch. That switch uses the
 * branch, call and argument helpers, and these throw when the recorded encoding lacks the form
 * they need. Every run goes into a Regions collection, which tolerates identical repeats at one
 * address, rejects conflicting ones and yields all runs in ascending address order.
 */
using System.Collections.Immutable;
using SF2.Core.Data.MapSetups;
using SF2.Core.Field.Events;
using SF2.Core.Script;

namespace SF2.Import.MapSetups;

/// <summary>
/// Re-encodes decoded map event handlers to machine code, through the recorded
/// form of each line. <b>The natives are never re-encoded here</b>: their bytes
/// are returned exactly as read.
/// </summary>
public static class HandlerEncoder
{
    // Script coordinates are scaled by this for the player position test.
    private const int MapTileSize = 384;

    /// <summary>Every routine the decode found, encoded, as one sorted non-overlapping set.</summary>
    public static ImmutableArray<MapSetupRegion> Encode(DecodedMapEventHandlerPrograms decoded, RomImage rom)
    {
        // Shared by every handler, so two handlers that decode to the same code at the same
        // address add one region rather than a conflict.
        Regions regions = new();

        foreach (HandlerProgramAddresses addresses in decoded.Addresses)
        {
            MapEventProgram program = decoded.Programs.Program(new MapEventHandlerRef(addresses.Handler));
            if (program.IsNative)
            {
                // A negative NativeLength leaves the native handler out entirely; otherwise its
                // bytes are sliced straight from the ROM at its entry.
                if (addresses.NativeLength >= 0)
                    regions.Add(addresses.Entry, rom.Slice(addresses.Entry, addresses.NativeLength).ToArray());
                continue;
            }

            // Line i is placed at LineAddresses[i] using LineEncodings[i], so both arrays must
            // pair one to one with the program's lines.
            if (program.Lines.Count != addresses.LineAddresses.Length)
                throw new InvalidOperationException(
                    $"handler {addresses.Handler}: {program.Lines.Count} lines, {addresses.LineAddresses.Length} addresses.");
            if (program.Lines.Count != addresses.LineEncodings.Length)
                throw new InvalidOperationException(
                    $"handler {addresses.Handler}: {program.Lines.Count} lines, {addresses.LineEncodings.Length} encodings.");

            // Lines are encoded independently, since branch targets come from recorded label
            // addresses and not from the sizes of the lines encoded before them.
            for (int line = 0; line < program.Lines.Count; line++)
                regions.Add(
                    addresses.LineAddresses[line],
                    Encode(
                        program.Lines[line].Instruction,
                        addresses.LineAddresses[line],
                        addresses.LineEncodings[line],
                        addresses,
                        decoded.ScriptAddresses)
                );
        }

        return regions.ToImmutable();
    }

    private static byte[] Encode(
        MapEventInstruction instruction,
        uint at,
        HandlerLineEncoding encoding,
        HandlerProgramAddresses addresses,
        IReadOnlyDictionary<ScriptLabel, uint> scripts)
    {
        // The capacity is only a starting size; longer lines such as the ally restore grow the
        // list.
        List<byte> bytes = new(8);

        switch (instruction)
        {
            case MapEventReturn:
                Word(bytes, 0x4E75);
                break;
            case MapEventJump jump:
                WriteBranch(bytes, at, condition: 0, jump.To, encoding, addresses);
                break;
            // The trap word and flag word take 4 bytes, so the branch opcode sits at at + 4, and
            // its displacement is computed from there.
            case MapEventJumpIfFlagClear jump:
                Word(bytes, 0x4E41); Word(bytes, jump.Flag);
                WriteBranch(bytes, at + 4, condition: 7, jump.To, encoding, addresses);
                break;
            case MapEventJumpIfFlagSet jump:
                Word(bytes, 0x4E41); Word(bytes, jump.Flag);
                WriteBranch(bytes, at + 4, condition: 6, jump.To, encoding, addresses);
                break;
            case MapEventJumpIfAnsweredNo jump:
                // No test is emitted here, so the branch acts on the condition codes the previous
                // line left, such as the word written for MapEventTestAnswer.
                WriteBranch(bytes, at, condition: 6, jump.To, encoding, addresses);
                break;
            case MapEventTestAnswer:
                Word(bytes, 0x4A40);
                break;
            case MapEventJumpIfPlayerNotAt jump:
                Word(bytes, 0x0CB8);                               // cmpi.l #imm, <abs>
                // Multiplication binds before the shift, so X goes to the high word and Y to the
                // low word; X = 2, Y = 3 gives 768 << 16 | 1152 = 0x03000480. The compare is 8
                // bytes, so the branch starts at at + 8.
                Long(bytes, (uint)(jump.X * MapTileSize << 16 | jump.Y * MapTileSize));
                Word(bytes, 0xA902);
                WriteBranch(bytes, at + 8, condition: 6, jump.To, encoding, addresses);
                break;
            case MapEventMakeEntityWalk make:
                // MoveQuick keeps only the entity's low byte; the other form writes the full word
                // after the move.w opcode. X, Y and Range are always cut to a byte, so -1 becomes
                // 0xFF.
                if (encoding.Argument == HandlerArgumentForm.MoveQuick) Word(bytes, 0x7000 | (make.Entity & 0xFF));
                else { Word(bytes, 0x303C); Word(bytes, make.Entity); }
                Word(bytes, 0x7200 | (make.X & 0xFF));             // moveq #imm, d1
                Word(bytes, 0x7400 | (make.Y & 0xFF));             // moveq #imm, d2
                Word(bytes, 0x7600 | (make.Range & 0xFF));         // moveq #imm, d3
                WriteCall(bytes, MapEventRoutine.MakeEntityWalk, encoding, tail: false, addresses);
                break;
            case MapEventRestoreAllyToMax restore:
                if (encoding.Argument == HandlerArgumentForm.MoveQuick) Word(bytes, 0x7000 | (restore.Ally & 0xFF));
                else { Word(bytes, 0x303C); Word(bytes, restore.Ally); }
                // All four calls rely on the ally number loaded into d0 just above, and all use
                // this line's single call address form.
                WriteCall(bytes, MapEventRoutine.GetMaxHp, encoding, tail: false, addresses);
                WriteCall(bytes, MapEventRoutine.SetCurrentHp, encoding, tail: false, addresses);
                WriteCall(bytes, MapEventRoutine.GetMaxMp, encoding, tail: false, addresses);
                WriteCall(bytes, MapEventRoutine.SetCurrentMp, encoding, tail: false, addresses);
                break;
            case MapEventSetItemConsumed consumed:
                switch (encoding.Result)
                {
                    case HandlerResultForm.Clear:      Word(bytes, 0x4246); break;  // clr.w d6
                    // Consumed writes 0xFFFF in the word form and 0xFF in the moveq form, which
                    // sign-extends to all ones; Clear writes the zero form without reading
                    // Consumed.
                    case HandlerResultForm.MoveWord:   Word(bytes, 0x3C3C); Word(bytes, consumed.Consumed ? 65535 : 0); break;
                    default:                           Word(bytes, 0x7C00 | (consumed.Consumed ? 0xFF : 0)); break;
                }
                break;
            case MapEventSetFlag set:
                Word(bytes, 0x4E42); Word(bytes, set.Flag);
                break;
            case MapEventClearFlag clear:
                Word(bytes, 0x4E43); Word(bytes, clear.Flag);
                break;
            case MapEventShowText show:
                Word(bytes, 0x4E45); Word(bytes, show.Text);
                break;
            case MapEventCloseText:
                // Closing the text reuses the show-text trap, with 0xFFFF in place of a text
                // number.
                Word(bytes, 0x4E45); Word(bytes, 0xFFFF);
                break;
            case MapEventRunScript run:
                if (!scripts.TryGetValue(run.Script, out uint target))
                    throw new NotSupportedException(
                        $"handler {addresses.Handler}: script label {run.Script.Id} has no address.");
                Word(bytes, 0x41FA);                               // lea (disp16, pc), a0
                // The displacement is measured from the word after the opcode: a target of 0x1000
                // with at = 0x0F00 gives 0x1000 - 0x0F02 = 0xFE.
                Word(bytes, (int)target - ((int)at + 2));          // relative to the displacement word
                Word(bytes, 0x4E46);                               // trap #6
                break;
            case MapEventPlaySound sound:
                Word(bytes, 0x4E40); Word(bytes, sound.Command);
                break;
            case MapEventCall call:
                WriteCall(bytes, call.Routine, encoding, call.TailCall, addresses);
                break;
            case MapEventCallWithArgument call:
                WriteArgument(bytes, call.Argument, encoding, addresses);
                WriteCall(bytes, call.Routine, encoding, call.TailCall, addresses);
                break;
            case MapEventOpenShop shop:
                // Only the low address word is written; as a 68000 absolute short it sign-extends
                // to $FFB6D2, so this form only reaches the top 32K of the address space.
                ByteImmediateToAbsWord(bytes, 0x11FC, shop.Shop, 0xB6D2);    // move.b #n, $ffb6d2
                WriteCall(bytes, MapEventRoutine.ShopMenu, encoding, shop.TailCall, addresses);
                break;
            case MapEventSetEgressMap egress:
                ByteImmediateToAbsWord(bytes, 0x11FC, egress.Map, 0xF719);   // move.b #n, $fff719
                break;
            case MapEventSetMessageSpeed speed:
                // Speed is range-checked, whereas the shop and map numbers above are cut to their
                // low byte without a check.
                if (speed.Speed is < 0 or > 255)
                    throw new InvalidOperationException(
                        $"handler {addresses.Handler} at 0x{at:X}: message speed {speed.Speed} is not a byte");
                ByteImmediateToAbsWord(bytes, 0x11FC, speed.Speed, 0xF717);  // move.b #n, $fff717
                break;
            case MapEventRememberMessageSpeed:
                Word(bytes, 0x1038);                               // move.b <abs>, d0
                Word(bytes, 0xF717);
                // In predecrement mode the movem mask is reversed, so 0x8000 selects d0.
                // RestoreMessageSpeed pops it with 0x0001, so the two must pair up in order to
                // keep the stack balanced.
                Word(bytes, 0x48E7);                               // movem.l d0, -(sp)
                Word(bytes, 0x8000);
                break;
            case MapEventRestoreMessageSpeed:
                Word(bytes, 0x4CDF);                               // movem.l (sp)+, d0
                Word(bytes, 0x0001);
                Word(bytes, 0x11C0);                               // move.b d0, <abs>
                Word(bytes, 0xF717);
                break;
            case MapEventQueueMapReload:
                Word(bytes, 0x21FC);                               // move.l #imm, <abs>
                Long(bytes, 0x0001_00FF);
                Word(bytes, 0xA84A);
                break;
            case MapEventClearFollowers:
                ByteImmediateToAbsWord(bytes, 0x11FC, 0xFF, 0xAF22);         // move.b #$ff, $ffaf22
                break;
            case MapEventSpeaker speaker:
                Word(bytes, 0x303C); Word(bytes, speaker.Entity);            // move.w #e, d0
                // The two stores after the call take d1 and d2 as this call leaves them, so
                // nothing may be placed between the call and the stores.
                WriteCall(bytes, MapEventRoutine.GetEntityPortaitAndSpeechSfx, encoding, tail: false, addresses);
                Word(bytes, 0x31C1); Word(bytes, 0xB0A0);                    // move.w d1, <abs>
                Word(bytes, 0x31C2); Word(bytes, 0xB09C);                    // move.w d2, <abs>
                break;
            case MapEventSaveSpeech:
                // Save copies the word at $B09C to $B09E, and restore copies it back, using the
                // same move with the operands swapped.
                Word(bytes, 0x31F8); Word(bytes, 0xB09C); Word(bytes, 0xB09E);
                break;
            case MapEventRestoreSpeech:
                Word(bytes, 0x31F8); Word(bytes, 0xB09E); Word(bytes, 0xB09C);
                break;
            case MapEventClearSpeech:
                Word(bytes, 0x4278); Word(bytes, 0xB09C);
                break;
            case MapEventSetDialogueName named:
                Word(bytes, 0x31FC); Word(bytes, named.Name); Word(bytes, 0xB6E8);
                break;
            case MapEventClearDialogueName:
                Word(bytes, 0x4278); Word(bytes, 0xB6E8);
                break;
            default:
                // Any instruction type not listed above throws, so a new event type needs its own
                // case here before it can be encoded.
                throw new NotSupportedException(
                    $"handler {addresses.Handler} at 0x{at:X}: {instruction.GetType().Name} has no encoding.");
        }

        return [.. bytes];
    }

    private static void WriteBranch(
        List<byte> bytes,
        uint at,
        int condition,
        MapEventLabel to,
        HandlerLineEncoding encoding,
        HandlerProgramAddresses addresses)
    {
        // A null width means this line was not recorded as a branch, which is treated as an
        // inconsistent decode.
        HandlerBranchWidth width = encoding.Branch
            ?? throw Missing(addresses, "branch width");
        if (to.Id >= addresses.LabelAddresses.Length)
            throw new InvalidOperationException($"handler {addresses.Handler}: label {to.Id} has no address.");

        // For a label at 0x2010 and at = 0x2000, the displacement is 0x2010 - 0x2002 = 14. The
        // short form gives 0x660E for condition 6, and the word form gives 0x6600 followed by
        // 0x000E.
        int displacement = (int)addresses.LabelAddresses[to.Id] - ((int)at + 2);
        Word(bytes, 0x6000 | (condition << 8) | (width == HandlerBranchWidth.Short ? displacement & 0xFF : 0));
        if (width == HandlerBranchWidth.Word) Word(bytes, displacement & 0xFFFF);
    }

    private static void WriteCall(
        List<byte> bytes,
        MapEventRoutine routine,
        HandlerLineEncoding encoding,
        bool tail,
        HandlerProgramAddresses addresses)
    {
        HandlerAddressForm form = encoding.Address
            ?? throw Missing(addresses, "call address form");
        uint target = HandlerRoutines.AddressOf(routine);

        // A tail call emits jmp (0x4EF9/0x4EF8) and a plain call emits jsr (0x4EB9/0x4EB8). The
        // short form keeps only the low 16 bits of the target and relies on absolute-short sign
        // extension.
        if (form == HandlerAddressForm.AbsoluteLong) { Word(bytes, tail ? 0x4EF9 : 0x4EB9); Long(bytes, target); }
        else                                         { Word(bytes, tail ? 0x4EF8 : 0x4EB8); Word(bytes, unchecked((int)target)); }
    }

    private static void WriteArgument(
        List<byte> bytes,
        int argument,
        HandlerLineEncoding encoding,
        HandlerProgramAddresses addresses)
    {
        HandlerArgumentForm form = encoding.Argument
            ?? throw Missing(addresses, "argument form");

        // This is the same moveq-or-move.w choice used for the entity and ally loads, so a value
        // beyond a byte survives only in the word form.
        if (form == HandlerArgumentForm.MoveQuick) Word(bytes, 0x7000 | (argument & 0xFF));
        else { Word(bytes, 0x303C); Word(bytes, argument); }
    }

    /// <summary>
    /// It returns the exception rather than throwing it, so callers can use it inside a ?? throw
    /// expression.
    /// </summary>
    private static InvalidOperationException Missing(HandlerProgramAddresses addresses, string what)
        => new($"handler {addresses.Handler} at 0x{addresses.Entry:X}: the decoded encoding has no {what}.");

    /// <summary>
    /// <c>opcode #byte, abs.w</c>: <paramref name="opcode"/> carries the opcode with its
    /// addressing modes, and <paramref name="address"/> is the low word of the destination.
    /// </summary>
    private static void ByteImmediateToAbsWord(List<byte> bytes, int opcode, int value, int address)
    {
        // Six bytes in all: the opcode, the byte immediate in the low half of its word, then the
        // short address.
        Word(bytes, opcode);
        Word(bytes, value & 0xFF);
        Word(bytes, address);
    }

    private static void Word(List<byte> bytes, int value)
    {
        // High byte first; bits above the low 16 are dropped by the byte casts, so negative
        // displacements come out as two's complement.
        bytes.Add((byte)(value >> 8));
        bytes.Add((byte)value);
    }

    private static void Long(List<byte> bytes, uint value)
    {
        // A long is written big-endian, the most significant byte first.
        bytes.Add((byte)(value >> 24));
        bytes.Add((byte)(value >> 16));
        bytes.Add((byte)(value >> 8));
        bytes.Add((byte)value);
    }

    // Encoded bytes keyed by address, kept sorted.
    private sealed class Regions
    {
        /// <summary>
        /// Sorting by key lets ToImmutable emit the regions in ascending address order without a
        /// separate sort.
        /// </summary>
        private readonly SortedDictionary<uint, byte[]> _regions = new();

        public void Add(uint address, byte[] bytes)
        {
            // Repeats are matched by start address alone: equal bytes are ignored and different
            // bytes throw.
            if (_regions.TryGetValue(address, out byte[]? existing))
            {
                if (!existing.AsSpan().SequenceEqual(bytes))
                    throw new InvalidOperationException($"handler encoding disagrees with itself at 0x{address:X}.");
                return;
            }

            _regions[address] = bytes;
        }

        public ImmutableArray<MapSetupRegion> ToImmutable()
            => _regions.Select(pair => new MapSetupRegion(pair.Key, pair.Value)).ToArray().ToImmutableArray();
    }
}
