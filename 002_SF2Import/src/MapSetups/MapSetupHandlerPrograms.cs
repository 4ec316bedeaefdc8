/*
 * Turns each map-setup event handler, given as an entry index and a ROM address, into a
 * MapEventProgram by reading 68k code from the ROM image. The first Import maps script entry
 * addresses to their labels. A Decoder then walks the handlers in entry order. For each handler a
 * ProgramBuilder follows control flow from the entry, asking Decoder.MatchAt for one statement per
 * address and using LabelFor to name branch targets. If any reached address yields no statement,
 * or a later check on the whole program fails, the handler becomes a single native-body line and
 * Extent measures its byte span with a coarser instruction-length walk. Across all handlers the
 * Decoder records the address of every script a run-script statement names.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using SF2.Core.Data.MapSetups;
using SF2.Core.Field.Events;
using SF2.Core.Script;
using SF2.Import.Script;

namespace SF2.Import.MapSetups;

/// <summary>
/// Decodes the native 68k map-setup event handlers into event programs. The decoder reads only
/// the instruction forms it recognises; a handler holding anything else is kept as a native body.
/// </summary>
public static class MapSetupHandlerPrograms
{
    /// <summary>Decodes the handlers, naming the scripts they run by the labels of the decoded scripts.</summary>
    public static DecodedMapEventHandlerPrograms Import(RomImage rom, DecodedMapSetupTables setups, DecodedScripts scripts)
    {
        // Inverts the name-to-address table so that a script address found in handler code can be
        // turned back into its label. Two entries may share an address only when they hold the
        // same label; a different label already stored at that address throws, while an equal one
        // is simply stored again.
        var scriptLabels = new Dictionary<uint, ScriptLabel>();
        foreach (var (name, script) in scripts.Set.Entries)
        {
            uint address = scripts.EntryAddresses[name];
            if (scriptLabels.TryGetValue(address, out var existing) && existing != script)
                throw new InvalidDataException($"two script labels name the script at 0x{address:X}.");
            scriptLabels[address] = script;
        }
        // The lambda indexes a Dictionary, so an address at which no script starts throws
        // KeyNotFoundException. Nothing in Decode catches that exception, so it ends the whole
        // import rather than turning the handler native.
        return Import(rom, setups, address => scriptLabels[address]);
    }

    /// <summary>Decodes the programs from the addresses recorded while decoding the setups.</summary>
    public static DecodedMapEventHandlerPrograms Import(RomImage rom, DecodedMapSetupTables setups,
        Func<uint, ScriptLabel> scriptLabel) => new Decoder(rom, setups.HandlerAddresses, scriptLabel).Decode();

    /// <summary>
    /// Holds the ROM, the entry-to-address map and the script lookup. Its _scriptAddresses state is
    /// shared by every ProgramBuilder, because each builder calls back into MatchAt while it
    /// decodes.
    /// </summary>
    private sealed class Decoder
    {
        private readonly RomImage _rom;
        private readonly IReadOnlyDictionary<int, uint> _handlers;
        private readonly Func<uint, ScriptLabel> _scripts;
        /// <summary>
        /// Filled by MatchAt whenever a run-script statement is decoded. It is keyed by label, so a
        /// script run from several handlers has one entry, and it is returned together with the
        /// programs.
        /// </summary>
        private readonly Dictionary<ScriptLabel, uint> _scriptAddresses = new();

        public Decoder(RomImage rom, IReadOnlyDictionary<int, uint> handlers, Func<uint, ScriptLabel> scripts)
        {
            _rom = rom;
            _handlers = handlers;
            _scripts = scripts;
        }

        /// <summary>
        /// Sorting by entry makes the program list and the address records come out in entry order,
        /// whatever order the dictionary holds. Each handler gets a fresh ProgramBuilder because
        /// statements, labels and the work stack belong to one handler.
        /// </summary>
        public DecodedMapEventHandlerPrograms Decode()
        {
            var programs = new List<MapEventProgram>();
            var records = ImmutableArray.CreateBuilder<HandlerProgramAddresses>();
            foreach (var (entry, address) in _handlers.OrderBy(pair => pair.Key))
            {
                var builder = new ProgramBuilder(this, address);
                // A decoded handler's record carries per-line addresses, encodings and label
                // addresses, with an extent of 0. A refused handler's record carries empty arrays
                // and the extent measured below.
                if (builder.TryBuild(out var lines, out var lineAddresses, out var encodings, out var labelAddresses))
                {
                    programs.Add(new MapEventProgram(entry, lines));
                    records.Add(new HandlerProgramAddresses(entry, address, lineAddresses, encodings,
                        labelAddresses, 0));
                }
                else
                {
                    // Extent throws NotSupportedException for any form that InstructionLength or
                    // EaLength does not read. The handler still becomes native in that case, and
                    // -1 marks that its size could not be measured.
                    int extent;
                    try { extent = Extent(address); }
                    catch (NotSupportedException) { extent = -1; }
                    // The single native line has no labels and refers to the handler only by its
                    // entry index.
                    programs.Add(new MapEventProgram(entry,
                        [new MapEventLine([], new MapEventNativeBody(new MapEventHandlerRef(entry)))]));
                    records.Add(new HandlerProgramAddresses(entry, address, [], [], [], extent));
                }
            }
            return new DecodedMapEventHandlerPrograms(new MapEventProgramSet(programs), records.ToImmutable(),
                _scriptAddresses);
        }

        /// <summary>
        /// The extent of a handler whose shape the static decoder reads but whose programs it does
        /// not structure: the addresses it occupies, through its returns and the branches into it.
        /// </summary>
        private int Extent(uint entry)
        {
            // A worklist walk in which occupied maps each visited instruction start to its length.
            // An address reached twice is measured once, and loops end. Return and Jump stop a
            // straight-line run without following a target, so a BRA target is not walked. Branch,
            // Loop and Call (BSR) push their target and then fall through.
            var occupied = new Dictionary<uint, int>();
            var frontier = new Stack<uint>();
            frontier.Push(entry);
            while (frontier.Count > 0)
            {
                var address = frontier.Pop();
                while (!occupied.ContainsKey(address))
                {
                    var (flow, length) = InstructionLength(address);
                    occupied[address] = length;
                    if (flow is FlowKind.Return or FlowKind.Jump) break;
                    if (flow is FlowKind.Branch or FlowKind.Loop) frontier.Push(BranchTarget(address));
                    if (flow is FlowKind.Call) frontier.Push(BranchTarget(address));
                    address += (uint)length;
                }
            }
            // The extent is the highest end address reached minus the entry, so gaps between
            // pieces are counted. Example: a 4-byte instruction at 0x1000 and a 2-byte branch
            // target at 0x1010 give end 0x1012 and extent 18. The checked cast throws
            // OverflowException if the span does not fit an int.
            uint end = 0;
            foreach (var (address, length) in occupied) end = Math.Max(end, address + (uint)length);
            return checked((int)(end - entry));
        }

        /// <summary>
        /// Next falls through. Return and Jump end a run. Branch and Loop (DBcc) have both a target
        /// and a fall-through. Call is BSR, whose target Extent follows as well.
        /// </summary>
        private enum FlowKind { Next, Return, Jump, Branch, Call, Loop }

        /// <summary>
        /// The shape of a 68k instruction at an address: how control leaves it and how long the
        /// instruction is. Forms outside the ones listed here are refused.
        /// </summary>
        private (FlowKind Flow, int Length) InstructionLength(uint a)
        {
            // The length is the opcode word plus the extension words found from its fields. The
            // effective address uses mode bits 3-5 and register bits 0-2. For MOVE the destination
            // uses mode bits 6-8 and register bits 9-11.
            ushort o = _rom.U16(a);
            int top = o >> 12 & 15;
            if (o == 0x4E75) return (FlowKind.Return, 2);     // RTS
            if (o == 0x4E71) return (FlowKind.Next, 2);       // NOP
            if (o is 0x4E70 or 0x4E73 or 0x4E76 or 0x4E77) return (FlowKind.Next, 2); // RESET, RTE, TRAPV, RTR
            // TRAP #0-3 and #5 are followed by one inline word (4 bytes in all), TRAP #9 by three
            // words (8 bytes), and other traps by none. MatchAt reads that one word as the sound,
            // flag or text operand.
            if ((o & 0xFFF0) == 0x4E40)                       // TRAP, with the words the interpreter reads after it
                return (FlowKind.Next, (o & 15) switch { 0 or 1 or 2 or 3 or 5 => 4, 9 => 8, _ => 2 });
            // JSR counts as Next because control comes back after it; Extent does not follow its
            // target.
            if ((o & 0xFFC0) == 0x4E80) return (FlowKind.Next, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, 'l')); // JSR <ea>
            if ((o & 0xFFC0) == 0x4EC0) return (FlowKind.Jump, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, 'l'));  // JMP <ea>
            if (o == 0x4E56) return (FlowKind.Next, 4);        // LINK A6,#d
            if (o == 0x4E5E) return (FlowKind.Next, 2);        // UNLK A6
            if (o == 0x4E72) return (FlowKind.Next, 4);        // STOP #n
            // The source's extension words come first, so the destination is measured at the
            // address after them. Example: 0x31FC has source mode 7 register 4 sized 'w' (2 bytes)
            // and destination mode 7 register 0 (2 bytes), for a length of 6. That matches the
            // store length MatchAt uses.
            if (top is 1 or 2 or 3)                             // MOVE.B/.L/.W
            {
                char s = top == 3 ? 'w' : top == 2 ? 'l' : 'b';
                int s0 = EaLength(o >> 3 & 7, o & 7, a + 2, s),
                    s1 = EaLength(o >> 6 & 7, o >> 9 & 7, a + 2 + (uint)s0, s);
                return (FlowKind.Next, 2 + s0 + s1);
            }
            if (top == 0)                                       // immediate group and the static bit ops
            {
                // The CMPI immediate takes one word for byte and word sizes and two words for
                // long, and the destination's words follow it. Example: 0x0CB8 has size bits 2, so
                // it is 2 + 4 + 2 = 8 bytes, the length MatchAt assumes for the position compare.
                if ((o & 0xFF00) is 0x0C00) { char s = ImmediateSize(o >> 6 & 3, a); int w = s == 'l' ? 4 : 2; return (FlowKind.Next, 2 + w + EaLength(o >> 3 & 7, o & 7, a + 2 + (uint)w, s)); }
                // Static bit operations always carry one word holding the bit number, hence 4
                // bytes before the effective address.
                if ((o & 0xFF00) is 0x0800) return (FlowKind.Next, 4 + EaLength(o >> 3 & 7, o & 7, a + 4, 'b'));  // BTST/BCHG/BCLR/BSET #.b
                // For the rest of group 0, bits 9-11 select the operation. Any value not listed
                // here is refused.
                int reg = o >> 9 & 7;
                if (reg is 0 or 1 or 2 or 3 or 5)               // OR, AND, SUB, ADD, EOR .SIZE #,<ea>
                {
                    char s = ImmediateSize(o >> 6 & 3, a);
                    int w = s == 'l' ? 4 : 2;
                    return (FlowKind.Next, 2 + w + EaLength(o >> 3 & 7, o & 7, a + 2 + (uint)w, s));
                }
                throw Refuse(a);
            }
            if (top == 4)                                       // misc: LEA, CLR, TST, SWAP, EXT, MOVEM
            {
                if ((o & 0xF1C0) == 0x41C0) return (FlowKind.Next, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, 'l'));   // LEA <ea>,An
                // The size for CLR and TST is in bits 6-7. A size field of 3 is refused by
                // ImmediateSize.
                if ((o & 0xFF00) is 0x4200 or 0x4A00)           // CLR/TST
                {
                    char s = ImmediateSize(o >> 6 & 3, a);
                    return (FlowKind.Next, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, s));
                }
                if ((o & 0xFFF8) == 0x4840) return (FlowKind.Next, 2);                                           // SWAP
                if ((o & 0xFFF8) is 0x4880 or 0x48C0) return (FlowKind.Next, 2);                                 // EXT
                // The length of 4 counts the opcode word and the one register-mask word.
                if (((o & 0xFB80) == 0x4880 && (o & 7) != 0) || (o & 0xFF80) == 0x4C80) return (FlowKind.Next, 4); // MOVEM with its register mask
                throw Refuse(a);
            }
            if (top == 5)                                       // ADDQ/SUBQ/Scc/DBcc
            {
                // DBcc carries a one-word displacement. It is classed as Loop so that Extent
                // follows its target as well as the fall-through.
                if ((o & 0xF0F8) == 0x50C8) return (FlowKind.Loop, 4); // DBcc Dn,disp.w
                // The other line-5 forms are sized by bits 6-7. A size field of 3 that is not DBcc
                // is refused through ImmediateSize.
                char size = ImmediateSize(o >> 6 & 3, a);
                return (FlowKind.Next, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, size));
            }
            if (top == 6)                                       // BRA/BSR/Bcc
            {
                int cond = o >> 8 & 15;
                // A zero low byte means a 16-bit displacement word follows. Condition 0 (BRA) is
                // Jump, condition 1 (BSR) is Call, and conditions 2-15 are Branch.
                bool word = (o & 0xFF) == 0;
                return (cond == 0 ? FlowKind.Jump : cond == 1 ? FlowKind.Call : FlowKind.Branch, word ? 4 : 2);
            }
            if (top == 7) return (FlowKind.Next, 2);            // MOVEQ
            if (top == 8 && (o & 0x01C0) == 0x01C0) return (FlowKind.Next, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, 'w')); // DIVS.W
            if (top == 0xC && (o & 0x01C0) == 0x00C0) return (FlowKind.Next, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, 'w')); // MULU.W
            if (top is 8 or 0x9 or 0xB or 0xC or 0xD)           // OR, SUB, CMP/EOR, AND, ADD
            {                                                    // -- opmodes 3 and 7 take a word or long source
                // The AND group (0xC) is left out here. Its opmode 7 therefore reaches
                // ImmediateSize with size bits 3 and is refused.
                bool memory = top switch
                {
                    8 or 0x9 or 0xB or 0xD => (o >> 6 & 7) is 3 or 7,
                    _ => false,
                };
                if (memory)
                {
                    char s = (o >> 6 & 7) == 3 ? 'w' : 'l';
                    return (FlowKind.Next, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, s));
                }
                // For every other opmode, bits 6-7 size the effective-address operand, whichever
                // direction the operation stores in.
                char size = ImmediateSize(o >> 6 & 3, a);
                int srcLen = EaLength(o >> 3 & 7, o & 7, a + 2, size);
                // The other operand is the data register in bits 9-11, which has no extension words.
                return (FlowKind.Next, 2 + srcLen);
            }
            if (top == 14) // ASL/LSL/ASR/LSR
            {
                // A size of 3, a memory shift, is refused. A register shift holds its count and
                // type in the opcode word, so nothing follows it.
                _ = ImmediateSize(o >> 6 & 3, a);
                return (FlowKind.Next, 2);
            }
            // Line-A opcodes are measured as if bits 0-5 were an effective address, so extension
            // words are counted only for modes 5-7.
            if (top == 10) return (FlowKind.Next, 2 + EaLength(o >> 3 & 7, o & 7, a + 2, 'w')); // line A
            throw Refuse(a);
        }

        /// <summary>
        /// Maps the two-bit size field to 'b', 'w' or 'l'. The value 3 throws, so callers use this
        /// both to size an operand and to reject a form.
        /// </summary>
        private char ImmediateSize(int bits, uint a) => bits switch
        {
            0 => 'b',
            1 => 'w',
            2 => 'l',
            _ => throw Refuse(a),
        };

        /// <summary>The extension-word bytes an addressing mode consumes after the opcode word.</summary>
        private int EaLength(int mode, int register, uint at, char size) => mode switch
        {
            0 or 1 or 2 or 3 or 4 => 0,
            5 or 6 => 2,
            _ => register switch
            {
                0 => 2,
                1 => 4,
                2 or 3 => 2,
                4 => size == 'l' ? 4 : 2,
                _ => throw new NotSupportedException($"0x{at:X}: effective address mode 7 register {register} is not an address."),
            },
        };

        /// <summary>
        /// Displacements are relative to the address after the opcode word, at + 2.
        /// </summary>
        private uint BranchTarget(uint at)
        {
            ushort o = _rom.U16(at);
            // Example: 0x6006 at 0x1000 targets 0x1008. 0x6000 at 0x1000 with extension word
            // 0xFFFE targets 0x1000, because the uint addition wraps, so negative displacements
            // subtract.
            if ((o & 0xF000) == 0x6000) return (o & 0xFF) == 0 ? at + 2 + (uint)(short)_rom.U16(at + 2) : (uint)((int)at + 2 + (sbyte)_rom.U8(at + 1));
            if ((o & 0xF0F8) == 0x50C8) return at + 2 + (uint)(short)_rom.U16(at + 2); // DBcc Dn,disp.w
            throw new InvalidOperationException($"0x{at:X} is not a branch.");
        }

        /// <summary>
        /// Returned rather than thrown so callers can write throw Refuse(a) inside expressions. It
        /// has the same type EaLength throws, which is the type Decode catches around Extent.
        /// </summary>
        private static NotSupportedException Refuse(uint at) => new(
            $"map-setup handler code at 0x{at:X}: the instruction is outside the 68k forms the decoder reads; " +
            "decoding this handler as code would be a guess.");

        /// <summary>
        /// One instruction the decoder read: the statement it says, how many bytes it spans, and
        /// how it was encoded.
        /// </summary>
        internal sealed record Match(MapEventInstruction? Instruction, int Length,
            HandlerLineEncoding Encoding = default);

        /// <summary>
        /// Only 0 and -1 give a result: 0 means not consumed and -1 means consumed. Any other value
        /// gives null. MatchAt then returns a match without an instruction, and the handler stays
        /// native; for example, MOVEQ #1,D6 is refused this way.
        /// </summary>
        private static bool? Consumed(int value) => value switch
        {
            0 => false,
            -1 => true,
            _ => null,
        };

        /// <summary>
        /// An entity argument followed by <c>MOVEQ #row,D1; MOVEQ #column,D2; MOVEQ #facing,D3</c>
        /// and a call to the walk routine.
        /// </summary>
        private bool TryMakeEntityWalk(uint a, int argumentLength, int entity,
            HandlerArgumentForm argumentForm, out Match match)
        {
            // The default match holds only the argument length. On a false return MatchAt ignores
            // it and tries the next shape.
            match = new Match(null, argumentLength);
            uint b = a + (uint)argumentLength;
            // The three MOVEQs must be back to back at b, b+2 and b+4, loading D1, D2 and D3 in
            // that order, and the walk call must follow them directly.
            if (!(MoveQuick(b, 1, out int fromRow) && MoveQuick(b + 2, 2, out int fromColumn)
                && MoveQuick(b + 4, 3, out int facing)))
                return false;
            if (!TryCall(b + 6, out var routine, out var routineForm, out _, out int callLength)
                || routine != MapEventRoutine.MakeEntityWalk)
                return false;
            var instruction = new MapEventMakeEntityWalk(entity, fromRow, fromColumn, facing);
            // Example: MOVE.W #n,D0 (4 bytes) plus three MOVEQs (6) plus JSR abs.w (4) gives a
            // 14-byte statement.
            int length = argumentLength + 6 + callLength;
            match = new Match(instruction, length,
                new HandlerLineEncoding(null, argumentForm, routineForm, null));
            return true;
        }

        /// <summary>
        /// Reads the statement at an address: the interpreter traps, the branches, the calls with
        /// and without an argument, and the stores the handlers make to work memory. A match
        /// without an instruction means the handler is not decoded.
        /// </summary>
        internal Match MatchAt(ProgramBuilder builder, uint a)
        {
            // Shapes are tried in a fixed order: exact traps and opcodes first, then branches, D0
            // argument loads, bare calls, D6 result loads and absolute stores. Any word no shape
            // matches gives the final 2-byte match without an instruction. TryBuild stops at the
            // first match without an instruction, so the lengths of such matches go unused.
            ushort o = _rom.U16(a);
            if (o == 0x4E75) return new Match(new MapEventReturn(), 2);                      // RTS
            if (o == 0x4E41)                                                                  // TRAP #1 flag; Bcc
            {
                // The branch must follow the trap's flag word directly. If it is missing, the
                // handler is undecoded.
                if (!TryBranch(a + 4, out int condition, out uint target, out var width, out int branchLength))
                    return new Match(null, 4);
                int flag = _rom.U16(a + 2);
                // In 68k encoding, condition 7 (BEQ) becomes jump-if-flag-clear and condition 6
                // (BNE) becomes jump-if-flag-set. Any other condition is undecoded.
                return condition switch
                {
                    7 => new Match(new MapEventJumpIfFlagClear(flag, builder.LabelFor(target)), 4 + branchLength,
                        new HandlerLineEncoding(width, null, null, null)),
                    6 => new Match(new MapEventJumpIfFlagSet(flag, builder.LabelFor(target)), 4 + branchLength,
                        new HandlerLineEncoding(width, null, null, null)),
                    _ => new Match(null, 4),
                };
            }
            if (o == 0x4E42) return new Match(new MapEventSetFlag(_rom.U16(a + 2)), 4);    // TRAP #2 flag
            if (o == 0x4E43) return new Match(new MapEventClearFlag(_rom.U16(a + 2)), 4);  // TRAP #3 flag
            if (o == 0x4E45)                                                                  // TRAP #5 text
            {
                int text = _rom.U16(a + 2);
                MapEventInstruction instruction;
                // The word 0xFFFF gives the close form; every other word is read as a text number.
                if (text != 0xFFFF) instruction = new MapEventShowText(text);
                else instruction = new MapEventCloseText();
                return new Match(instruction, 4);
            }
            if (o == 0x4E40) return new Match(new MapEventPlaySound(_rom.U16(a + 2)), 4);  // TRAP #0 sound
            if (o == 0x4A40) return new Match(new MapEventTestAnswer(), 2);                 // TST.W D0
            // Each of these pairs is matched only as a whole 8-byte statement. Either half alone
            // matches no later shape and leaves the handler undecoded.
            if (o == 0x1038 && _rom.U16(a + 2) == 0xF717 && _rom.U16(a + 4) == 0x48E7 && _rom.U16(a + 6) == 0x8000)
                return new Match(new MapEventRememberMessageSpeed(), 8);                      // MOVE.B speed,D0; MOVEM.L D0,-(A7)
            if (o == 0x4CDF && _rom.U16(a + 2) == 0x0001 && _rom.U16(a + 4) == 0x11C0 && _rom.U16(a + 6) == 0xF717)
                return new Match(new MapEventRestoreMessageSpeed(), 8);                       // MOVEM.L (A7)+,D0; MOVE.B D0,speed
            if (o == 0x0CB8 && _rom.U16(a + 6) == 0xA902)                                    // CMPI.L #position,player; Bcc
            {
                // The compared long is split into a high word x and a low word y. Both must be
                // multiples of 384 and are stored divided by 384. Example: 0x03000480 gives x 768
                // and y 1152, so the statement names 2 and 3. Only a following BNE (condition 6)
                // is accepted.
                uint position = _rom.U32(a + 2);
                int x = (int)(position >> 16);
                int y = (int)(position & 0xFFFF);
                if (x % 384 != 0 || y % 384 != 0) return new Match(null, 8);
                if (!TryBranch(a + 8, out int condition, out uint target, out var width, out int branchLength))
                    return new Match(null, 8);
                if (condition != 6) return new Match(null, 8);
                return new Match(new MapEventJumpIfPlayerNotAt(x / 384, y / 384, builder.LabelFor(target)), 8 + branchLength,
                    new HandlerLineEncoding(width, null, null, null));
            }
            if (o == 0x41FA && _rom.U16(a + 4) == 0x4E46)                                    // LEA script(PC),A0; TRAP #6
            {
                // The displacement is relative to the extension word's address, a + 2. Example: a
                // LEA at 0x2000 with displacement 0x0100 names the script at 0x2102. The TRAP must
                // follow directly at a + 4.
                uint scriptAddress = a + 2 + (uint)(short)_rom.U16(a + 2);
                var label = _scripts(scriptAddress);
                _scriptAddresses[label] = scriptAddress;
                return new Match(new MapEventRunScript(label), 6);
            }
            // A bare BRA becomes an unconditional jump and a bare BNE a jump on a No answer;
            // TryBuild later checks that the latter follows an asking call. BSR and every other
            // condition are undecoded.
            if (TryBranch(a, out int branchCondition, out uint branchTarget, out var branchWidth, out int length))
            {
                if (branchCondition == 0)
                    return new Match(new MapEventJump(builder.LabelFor(branchTarget)), length,
                        new HandlerLineEncoding(branchWidth, null, null, null));
                if (branchCondition == 6)
                    return new Match(new MapEventJumpIfAnsweredNo(builder.LabelFor(branchTarget)), length,
                        new HandlerLineEncoding(branchWidth, null, null, null));
                return new Match(null, length);
            }
            // The value loaded into D0 is the argument for what follows. The walk and restore
            // shapes are tried before a plain call so that their longer sequences win. The byte is
            // sign-extended, so 0xFF gives -1.
            if ((o & 0xFF00) == 0x7000 && (o >> 9 & 7) == 0)                                 // MOVEQ #n,D0
            {
                int argument = (sbyte)o;
                if (TryMakeEntityWalk(a, 2, argument, HandlerArgumentForm.MoveQuick, out var walk)) return walk;
                if (TryRestoreAllyToMax(a, 2, argument, HandlerArgumentForm.MoveQuick, out var restore)) return restore;
                if (TryCall(a + 2, out var routine, out var form, out bool tail, out int callLength))
                    return new Match(new MapEventCallWithArgument(routine, argument, tail), 2 + callLength,
                        new HandlerLineEncoding(null, HandlerArgumentForm.MoveQuick, form, null));
                return new Match(null, 2);
            }
            if (o == 0x303C)                                                                  // MOVE.W #n,D0
            {
                // The word is sign-extended, so 0xFFFF gives -1.
                int argument = (short)_rom.U16(a + 2);
                if (TryMakeEntityWalk(a, 4, argument, HandlerArgumentForm.MoveWord, out var walk)) return walk;
                if (TryRestoreAllyToMax(a, 4, argument, HandlerArgumentForm.MoveWord, out var restore)) return restore;
                if (TryCall(a + 4, out var routine, out var form, out bool tail, out int callLength))
                {
                    // A GetEntityPortaitAndSpeechSfx call followed by its two stores becomes one Speaker line, and
                    // without the stores it stays a call with argument. This shape records no
                    // argument form.
                    if (routine == MapEventRoutine.GetEntityPortaitAndSpeechSfx && TrySpeakerTail(a + 4 + (uint)callLength, out int tailLength))
                        return new Match(new MapEventSpeaker(argument), 4 + callLength + tailLength,
                            new HandlerLineEncoding(null, null, form, null));
                    return new Match(new MapEventCallWithArgument(routine, argument, tail), 4 + callLength,
                        new HandlerLineEncoding(null, HandlerArgumentForm.MoveWord, form, null));
                }
                return new Match(null, 4);
            }
            // A call with no argument load before it.
            if (TryCall(a, out var called, out var calledForm, out bool calledTail, out int calledLength))
                return new Match(new MapEventCall(called, calledTail), calledLength,
                    new HandlerLineEncoding(null, null, calledForm, null));
            // Clearing D6 is read as the not-consumed result. The encoding records which
            // instruction form set it.
            if (o == 0x4246)                                                                  // CLR.W D6
                return new Match(new MapEventSetItemConsumed(false), 2,
                    new HandlerLineEncoding(null, null, null, HandlerResultForm.Clear));
            // Example: 0x7CFF is MOVEQ #-1,D6, which Consumed maps to consumed. A value other than
            // 0 or -1 keeps the 2-byte length but has no instruction.
            if (MoveQuick(a, 6, out int quickResult))                                        // MOVEQ #n,D6
            {
                var consumed = Consumed(quickResult);
                return new Match(consumed is bool value ? new MapEventSetItemConsumed(value) : null, 2,
                    new HandlerLineEncoding(null, null, null, HandlerResultForm.MoveQuick));
            }
            if (MoveWord(a, 6, out int wordResult))                                          // MOVE.W #n,D6
            {
                var consumed = Consumed(wordResult);
                return new Match(consumed is bool value ? new MapEventSetItemConsumed(value) : null, 4,
                    new HandlerLineEncoding(null, null, null, HandlerResultForm.MoveWord));
            }
            // These are stores to absolute-word addresses. The byte immediate sits in the low byte
            // of its word, hence a + 3. CLR.W has no immediate, so its only word is the
            // destination. For MOVE.W abs,abs the first word is the source.
            if (o is 0x11FC or 0x21FC or 0x31F8 or 0x31FC or 0x4278)  // MOVE.B/.L/.W #n,abs.w; MOVE.W abs.w,abs.w; CLR.W abs.w
            {
                int value = o switch
                {
                    0x11FC => _rom.U8(a + 3),
                    0x21FC => (int)_rom.U32(a + 2),
                    _ => _rom.U16(a + 2),
                };
                // Example: 0x21FC has a 4-byte immediate at a + 2, so its destination word is at a
                // + 6 and the store is 8 bytes long.
                int destination = o == 0x4278 ? value : _rom.U16(a + (uint)(o == 0x21FC ? 6 : 4));
                int source = o == 0x31F8 ? value : 0;
                int storeLength = o switch { 0x4278 => 4, 0x21FC => 8, _ => 6 };
                // Only the listed destination and value pairs produce a statement. Any other store
                // breaks out and returns a match of the store's length with no instruction.
                switch (o)
                {
                    case 0x11FC:
                        // A byte store to $B6D2 counts only when a ShopMenu call follows it, and
                        // alone it is undecoded.
                        if (destination == 0xB6D2)
                        {
                            // The ShopMenu call must come directly after the 6-byte store. Its
                            // tail flag and address form are kept in the statement and its
                            // encoding.
                            if (TryCall(a + 6, out var shop, out var shopForm, out bool shopTail, out int shopLength)
                                && shop == MapEventRoutine.ShopMenu)
                                return new Match(new MapEventOpenShop(value, shopTail), 6 + shopLength,
                                    new HandlerLineEncoding(null, null, shopForm, null));
                            return new Match(null, 6);
                        }
                        if (destination == 0xF719) return new Match(new MapEventSetEgressMap(value), 6);
                        if (destination == 0xF717) return new Match(new MapEventSetMessageSpeed(value), 6);
                        // Only the value 0xFF is decoded for this address; any other byte value
                        // falls to the undecoded match.
                        if (destination == 0xAF22 && value == 0xFF) return new Match(new MapEventClearFollowers(), 6);
                        break;
                    case 0x31FC:
                        if (destination == 0xB6E8) return new Match(new MapEventSetDialogueName(value), 6);
                        break;
                    case 0x4278:
                        if (destination == 0xB09C) return new Match(new MapEventClearSpeech(), 4);
                        if (destination == 0xB6E8) return new Match(new MapEventClearDialogueName(), 4);
                        break;
                    case 0x21FC:
                        // Only this exact long value is decoded for this address.
                        if (destination == 0xA84A && value == 0x100FF) return new Match(new MapEventQueueMapReload(), 8);
                        break;
                    case 0x31F8:
                        // The direction of the copy decides the statement: 0xB09C to 0xB09E saves
                        // and the reverse restores.
                        if (source == 0xB09C && destination == 0xB09E) return new Match(new MapEventSaveSpeech(), 6);
                        if (source == 0xB09E && destination == 0xB09C) return new Match(new MapEventRestoreSpeech(), 6);
                        break;
                }
                return new Match(null, storeLength);
            }
            return new Match(null, 2);
        }

        /// <summary>The two word stores, to <c>$B0A0</c> and <c>$B09C</c>, that follow the speaker call.</summary>
        private bool TrySpeakerTail(uint a, out int length)
        {
            length = 0;
            // The first word store must take D1 to 0xB0A0 and the next must take D2 to 0xB09C,
            // adjacent, for a fixed 8 bytes.
            if ((_rom.U16(a) & 0xF1FF) != 0x31C1 || _rom.U16(a + 2) != 0xB0A0) return false;
            if ((_rom.U16(a + 4) & 0xF1FF) != 0x31C2 || _rom.U16(a + 6) != 0xB09C) return false;
            length = 8;
            return true;
        }

        /// <summary>
        /// An ally argument followed by four calls, none of them a tail call, that together restore
        /// the ally to full.
        /// </summary>
        private bool TryRestoreAllyToMax(uint a, int argumentLength, int ally, HandlerArgumentForm argumentForm, out Match match)
        {
            // Each of the four calls must be a JSR, not a tail JMP, to GetMaxHp, SetCurrentHp,
            // GetMaxMp and SetCurrentMp in that order, with nothing between them. Only the first
            // call's address form is recorded in the encoding.
            match = new Match(null, argumentLength);
            uint at = a + (uint)argumentLength;
            if (!TryCall(at, out var rest, out var routineForm, out bool tail, out int length) || tail
                || rest != MapEventRoutine.GetMaxHp)
                return false;
            at += (uint)length;
            if (!TryCall(at, out var clear, out _, out tail, out length) || tail
                || clear != MapEventRoutine.SetCurrentHp)
                return false;
            at += (uint)length;
            if (!TryCall(at, out var travel, out _, out tail, out length) || tail
                || travel != MapEventRoutine.GetMaxMp)
                return false;
            at += (uint)length;
            if (!TryCall(at, out var dispatch, out _, out tail, out length) || tail
                || dispatch != MapEventRoutine.SetCurrentMp)
                return false;
            var instruction = new MapEventRestoreAllyToMax(ally);
            // The total runs from the argument load to the end of the fourth call. Example: MOVEQ
            // (2 bytes) plus four JSR abs.w (4 each) gives 18.
            int total = (int)at + length - (int)a;
            match = new Match(instruction, total,
                new HandlerLineEncoding(null, argumentForm, routineForm, null));
            return true;
        }

        /// <summary><c>MOVEQ #n,Dregister</c>, with its sign-extended value.</summary>
        private bool MoveQuick(uint a, int register, out int value)
        {
            ushort o = _rom.U16(a);
            value = 0;
            // The mask requires bit 8 clear, as MOVEQ has, and bits 9-11 must name the requested
            // data register. Example: 0x7CFF is register 6 with value -1.
            if ((o & 0xF100) != 0x7000 || (o >> 9 & 7) != register) return false;
            value = (sbyte)(o & 0xFF);
            return true;
        }

        /// <summary><c>MOVE.W #n,Dregister</c>, with its sign-extended value.</summary>
        private bool MoveWord(uint a, int register, out int value)
        {
            ushort o = _rom.U16(a);
            value = 0;
            // The mask ignores bits 9-11, and the register check then selects one data register.
            // Example: 0x3C3C followed by 0x0000 is MOVE.W #0,D6.
            if ((o & 0xF1FF) != 0x303C || (o >> 9 & 7) != register) return false;
            value = (short)_rom.U16(a + 2);
            return true;
        }

        /// <summary>
        /// A 68k conditional or unconditional branch in either width -- the displacement in the
        /// opcode when it is non-zero, an extension word when it is zero -- with its condition,
        /// target, encoding, and byte count.
        /// </summary>
        private bool TryBranch(uint a, out int condition, out uint target, out HandlerBranchWidth width, out int length)
        {
            ushort o = _rom.U16(a);
            (condition, target, width, length) = (0, 0, HandlerBranchWidth.Short, 0);
            // The condition is bits 8-11, where 0 is BRA, 1 is BSR, 6 is BNE and 7 is BEQ. A BSR
            // is also reported here, and callers decide which conditions they accept.
            if ((o & 0xF000) != 0x6000) return false;
            condition = o >> 8 & 15;
            if ((o & 0xFF) != 0)
            {
                // Example of the short form: 0x6604 at 0x3000 targets 0x3006.
                target = a + 2 + (uint)(sbyte)_rom.U8(a + 1);
                length = 2;
            }
            else
            {
                target = a + 2 + (uint)(short)_rom.U16(a + 2);
                width = HandlerBranchWidth.Word;
                length = 4;
            }
            return true;
        }

        /// <summary>
        /// <c>JSR</c> or <c>JMP</c> (a tail call) to a known interpreter routine, by absolute word
        /// or absolute long address.
        /// </summary>
        private bool TryCall(uint a, out MapEventRoutine routine, out HandlerAddressForm form,
            out bool tail, out int length)
        {
            routine = default; form = HandlerAddressForm.AbsoluteLong; tail = false; length = 0;
            ushort o = _rom.U16(a);
            uint interpreter;
            // Only the absolute word forms (0x4EB8 JSR, 0x4EF8 JMP) and the absolute long forms
            // (0x4EB9, 0x4EF9) are read. An address that HandlerRoutines does not know returns
            // false, leaving the instruction unmatched as a call.
            if (o is 0x4EB8 or 0x4EB9 or 0x4EF8 or 0x4EF9)
            {
                bool isLong = o is 0x4EB9 or 0x4EF9;
                interpreter = isLong ? _rom.U32(a + 2) : _rom.U16(a + 2);
                if (!HandlerRoutines.TryGet(interpreter, out routine)) return false;
                tail = o is 0x4EF8 or 0x4EF9;
                form = isLong ? HandlerAddressForm.AbsoluteLong : HandlerAddressForm.AbsoluteWord;
                length = isLong ? 6 : 4;
                return true;
            }
            return false;
        }
    }

    /// <summary>A handler's statements in address order, with the labels branch targets carry.</summary>
    private sealed class ProgramBuilder
    {
        private readonly Decoder _owner;
        private readonly uint _entry;
        /// <summary>
        /// Decoded statements are keyed by start address. This also serves as the visited set, so a
        /// run stops when it reaches an address already decoded.
        /// </summary>
        private readonly Dictionary<uint, MapEventInstruction> _instructions = new();
        private readonly Dictionary<uint, HandlerLineEncoding> _encodings = new();
        /// <summary>
        /// Labels are keyed by target address. Their ids are 0, 1, 2 and so on, in the order
        /// targets are first referenced.
        /// </summary>
        private readonly Dictionary<uint, MapEventLabel> _labels = new();
        /// <summary>
        /// Targets waiting to be decoded: the entry plus each address LabelFor names for the first
        /// time.
        /// </summary>
        private readonly Stack<uint> _work = new();

        public ProgramBuilder(Decoder owner, uint entry)
        {
            _owner = owner;
            _entry = entry;
        }

        /// <summary>
        /// Repeated references to one address get the same label. A new label takes Count as its
        /// id, so ids stay dense. Pushing the target here queues it without TryBuild having to
        /// inspect the branches it decodes.
        /// </summary>
        public MapEventLabel LabelFor(uint address)
        {
            if (_labels.TryGetValue(address, out var existing)) return existing;
            existing = new MapEventLabel(_labels.Count);
            _labels[address] = existing;
            _work.Push(address);
            return existing;
        }

        public bool TryBuild(out IReadOnlyList<MapEventLine> lines, out ImmutableArray<uint> lineAddresses,
            out ImmutableArray<HandlerLineEncoding> encodings, out ImmutableArray<uint> labelAddresses)
        {
            // Each popped address starts a straight-line run. The run goes on until a statement
            // ends control or the address has already been decoded. A statement that ends control
            // leaves its fall-through address undecoded unless a label reaches it.
            _work.Push(_entry);
            while (_work.Count > 0)
            {
                uint address = _work.Pop();
                while (!_instructions.ContainsKey(address))
                {
                    var match = _owner.MatchAt(this, address);
                    if (match.Instruction is null)
                    {
                        (lines, lineAddresses, encodings, labelAddresses) = (
                            [], ImmutableArray<uint>.Empty, ImmutableArray<HandlerLineEncoding>.Empty,
                            ImmutableArray<uint>.Empty);
                        return false;
                    }
                    _instructions[address] = match.Instruction;
                    _encodings[address] = match.Encoding;
                    if (match.Instruction.EndsControl) break;
                    address += (uint)match.Length;
                }
            }
            // Lines are emitted in ascending address order, not in the order they were decoded.
            var order = _instructions.Keys.OrderBy(address => address).ToList();
            // A branch on a No answer is decoded only where an asking call comes before it.
            for (int i = 0; i < order.Count; i++)
            {
                // AskedBefore looks backward in address order, not along the paths control takes.
                if (_instructions[order[i]] is MapEventJumpIfAnsweredNo && !AskedBefore(order, i))
                    return Refusal(out lines, out lineAddresses, out encodings, out labelAddresses);
            }
            // A handler that both sets the item result and reads the menu selection is not decoded.
            if (_instructions.Values.OfType<MapEventSetItemConsumed>().Any() && ReadsD6())
                return Refusal(out lines, out lineAddresses, out encodings, out labelAddresses);
            // Labels are grouped by address in ascending id order, so several labels on one line
            // keep their id order.
            var labelsAt = new Dictionary<uint, List<MapEventLabel>>();
            for (int id = 0; id < _labels.Count; id++)
            {
                // Exactly one label has each id, because LabelFor assigns ids 0 to Count - 1.
                var pair = _labels.First(p => p.Value.Id == id);
                if (!labelsAt.TryGetValue(pair.Key, out var at)) labelsAt[pair.Key] = at = [];
                at.Add(pair.Value);
            }
            var builtLines = new List<MapEventLine>(order.Count);
            var builtAddresses = ImmutableArray.CreateBuilder<uint>(order.Count);
            var builtEncodings = ImmutableArray.CreateBuilder<HandlerLineEncoding>(order.Count);
            foreach (uint address in order)
            {
                if (!_instructions.ContainsKey(address))
                    throw new InvalidDataException($"handler at 0x{_entry:X}: label target 0x{address:X} is not an instruction.");
                builtLines.Add(new MapEventLine(labelsAt.TryGetValue(address, out var here) ? here : [], _instructions[address]));
                builtAddresses.Add(address);
                builtEncodings.Add(_encodings[address]);
            }
            // labelAddresses is indexed by label id: entry i is the address that label i names.
            var orderedLabels = new uint[_labels.Count];
            foreach (var (address, label) in _labels)
                orderedLabels[label.Id] = address;
            (lines, lineAddresses, encodings, labelAddresses) =
                (builtLines, builtAddresses.MoveToImmutable(), builtEncodings.MoveToImmutable(),
                 ImmutableCollectionsMarshal.AsImmutableArray(orderedLabels.ToArray()));
            return true;
        }

        private static bool Refusal(out IReadOnlyList<MapEventLine> lines, out ImmutableArray<uint> lineAddresses,
            out ImmutableArray<HandlerLineEncoding> encodings, out ImmutableArray<uint> labelAddresses)
        {
            (lines, lineAddresses, encodings, labelAddresses) = (
                [], ImmutableArray<uint>.Empty, ImmutableArray<HandlerLineEncoding>.Empty,
                ImmutableArray<uint>.Empty);
            return false;
        }

        /// <summary>
        /// Whether the nearest call before the line at <paramref name="index"/> is an asking call.
        /// </summary>
        private bool AskedBefore(List<uint> order, int index)
        {
            // Scans the earlier lines in address order and stops at the first call, call with
            // argument or shop statement. Only a plain call to either yes/no prompt counts. Lines
            // that are not calls, such as text, are passed over.
            for (int i = index - 1; i >= 0; i--)
            {
                var instruction = _instructions[order[i]];
                if (instruction is MapEventCall or MapEventCallWithArgument or MapEventOpenShop)
                    return IsAsk(instruction);
            }
            // With no call before the branch at all, the handler is refused.
            return false;
        }

        private static bool IsAsk(MapEventInstruction instruction) => instruction switch
        {
            MapEventCall call => call.Routine is MapEventRoutine.AltYesNoPrompt or MapEventRoutine.YesNoPrompt,
            _ => false,
        };

        /// <summary>Whether any call reads the menu selection.</summary>
        private bool ReadsD6() => _instructions.Values.Any(i => i is MapEventCall call
            && call.Routine == MapEventRoutine.MenuReadSelection);
    }
}
