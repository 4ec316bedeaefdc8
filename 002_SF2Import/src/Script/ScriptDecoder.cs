using SF2.Core.Script;

namespace SF2.Import.Script;

/// <summary>
/// Reads the event-script bytecode out of the ROM image and decodes it into
/// the command-stream <see cref="ScriptSet"/> of <c>SF2.Core.Script</c>.
/// <para>
/// Nothing is assumed contiguous. The scripts are a graph reachable from the
/// named entry addresses through jump targets; only reachable addresses are
/// decoded, and every label must land on a decoded command. Every slot of the
/// command table is decoded: an index the table does not define is refused,
/// never guessed at.
/// </para>
/// </summary>
public sealed partial class ScriptDecoder
{
    private const int TableSlots = 90;

    private readonly RomImage _rom;
    private readonly Dictionary<uint, (ScriptCommand Command, uint End)> _commands = new Dictionary<uint, (ScriptCommand, uint)>();
    private readonly Dictionary<uint, ScriptLabel> _labels = new Dictionary<uint, ScriptLabel>();
    private readonly Dictionary<uint, EntityListLabel> _listLabels = new Dictionary<uint, EntityListLabel>();
    private readonly Dictionary<uint, EntityList> _lists = new Dictionary<uint, EntityList>();
    private readonly Dictionary<uint, int> _actscripts = new Dictionary<uint, int>();
    private readonly Dictionary<uint, int> _walkPaths = new Dictionary<uint, int>();
    private readonly Dictionary<uint, int> _unknownNatives = new Dictionary<uint, int>();
    /// <summary>
    /// Label, actscript, walk-path and native ids depend on the order addresses are first met, and
    /// that order follows this stack's last-in, first-out traversal. Segment layout depends only on
    /// addresses.
    /// </summary>
    private readonly Stack<uint> _work = new Stack<uint>();
    private readonly SortedDictionary<uint, uint> _covered = new SortedDictionary<uint, uint>();

    /// <summary>
    /// Creates a decoder over the ROM image.
    /// </summary>
    public ScriptDecoder(RomImage rom) => _rom = rom;

    /// <summary>
    /// Interns one data address as a small ordered id: the first address seen
    /// gets 0, the next new one 1, and so on.
    /// </summary>
    private static int Intern(Dictionary<uint, int> ids, uint address)
    {
        if (!ids.TryGetValue(address, out int id))
        {
            // Ids are dense from 0 in first-seen order. For example, $A000, $B000, $A000 give 0,
            // 1, 0.
            id = ids.Count;
            ids[address] = id;
        }
        return id;
    }

    /// <summary>
    /// Inverts an address-to-id map into the id-to-address form
    /// <see cref="DecodedScripts"/> publishes for the writer.
    /// </summary>
    private static Dictionary<int, uint> Invert(Dictionary<uint, int> ids)
        => ids.ToDictionary(p => p.Value, p => p.Key);

    /// <summary>
    /// Decodes the command graph from the named entry points, grouping
    /// contiguous commands into segments.
    /// </summary>
    /// <param name="entries">Named entry addresses.</param>
    public DecodedScripts Decode(IEnumerable<(string Name, uint Address)> entries)
    {
        List<(string Name, uint Address)> list = entries.ToList();
        Dictionary<string, ScriptLabel> entryLabels = new Dictionary<string, ScriptLabel>();
        foreach ((string name, uint address) in list)
        {
            entryLabels[name] = LabelFor(address);
        }

        while (_work.Count > 0)
        {
            uint address = _work.Pop();
            // Follows fall-through from a popped address until a flow-ending command or an address
            // already decoded, so a path that joins decoded code stops there instead of re-reading
            // it.
            while (!_commands.ContainsKey(address))
            {
                (ScriptCommand command, uint end) = ReadCommand(address);
                // Checked before storing, so a fall-through or jump into the middle of an earlier
                // command throws rather than adding a second reading of the same bytes.
                Cover(address, end, command);
                _commands[address] = (command, end);
                if (command.EndsFlow)
                {
                    break;
                }
                address = end;
            }
        }

        // Every label must land on the start of a decoded command.
        foreach (KeyValuePair<uint, ScriptLabel> label in _labels)
        {
            uint target = label.Key;
            ScriptLabel name = label.Value;
            if (!_commands.ContainsKey(target))
            {
                throw new NotSupportedException($"script label {name.Id} at ${target:X}: the address is not a command boundary");
            }
        }

        List<ScriptSegment> segments = new List<ScriptSegment>();
        Dictionary<int, uint> bases = new Dictionary<int, uint>();
        List<ScriptLine> lines = new List<ScriptLine>();
        uint segmentStart = 0;
        void close()
        {
            if (lines.Count == 0)
            {
                return;
            }
            // The segment id is its index in segments, and bases uses the same key.
            bases[segments.Count] = segmentStart;
            segments.Add(new ScriptSegment(segments.Count, lines.ToArray()));
            lines.Clear();
        }

        uint expected = 0;
        // Commands are grouped in address order, and a gap between one command's end and the next
        // start opens a new segment. For example, $1000..$1004, $1004..$1008 and $2000..$2002 give
        // segment 0 at $1000 with two lines and segment 1 at $2000.
        foreach ((uint address, (ScriptCommand command, uint end)) in _commands.OrderBy(c => c.Key))
        {
            if (lines.Count > 0 && address != expected)
            {
                close();
            }
            if (lines.Count == 0)
            {
                segmentStart = address;
            }
            // LabelFor keeps one label per address, so a line carries at most one label.
            lines.Add(new ScriptLine(_labels.TryGetValue(address, out ScriptLabel label) ? new[] { label } : Array.Empty<ScriptLabel>(), command));
            expected = end;
        }
        close();

        Dictionary<int, uint> entityListBases = _lists.ToDictionary(p => _listLabels[p.Key].Id, p => p.Key);

        // Entity lists are listed in ROM address order, independent of the order they were
        // reached.
        ScriptSet set = new ScriptSet(
            segments,
            _lists.OrderBy(p => p.Key)
                  .Select(p => p.Value)
                  .ToList(),
            entryLabels);
        // A name repeated in entries makes this ToDictionary throw, while entryLabels above keeps
        // only the last.
        return new DecodedScripts(set, bases, entityListBases, list.ToDictionary(e => e.Name, e => e.Address), Invert(_actscripts), Invert(_walkPaths), Invert(_unknownNatives));
    }

    /// <summary>
    /// One label per distinct target address, so every reference to the same
    /// address shares a label. A new address is queued for decoding.
    /// </summary>
    private ScriptLabel LabelFor(uint address)
    {
        if (!_labels.TryGetValue(address, out ScriptLabel label))
        {
            // Entry labels are created first, so they take the lowest ids in entry order, and
            // branch targets follow as they are read.
            label = new ScriptLabel(_labels.Count);
            _labels[address] = label;
            _work.Push(address);
        }
        return label;
    }

    /// <summary>
    /// One entity list per distinct address, so every command that loads the
    /// same address shares its label. A new address is read at once.
    /// </summary>
    private EntityListLabel ListFor(uint address, bool withHeader)
    {
        if (!_listLabels.TryGetValue(address, out EntityListLabel label))
        {
            // List ids follow the order the lists are first met.
            label = new EntityListLabel(_listLabels.Count);
            _listLabels[address] = label;
            _lists[address] = ReadEntityList(address, label, withHeader);
        }
        return label;
    }

    /// <summary>
    /// A decoded range that overlaps another is a jump into the middle of a
    /// command: re-decoding the bytes at the landing address would silently
    /// read the interior as a fresh instruction stream. Refused loudly instead.
    /// </summary>
    private void Cover(uint start, uint end, ScriptCommand command)
    {
        // Scans every covered range for each new command, so this costs time linear in the number
        // of commands decoded so far.
        foreach (KeyValuePair<uint, uint> range in _covered)
        {
            uint other = range.Key;
            uint otherEnd = range.Value;
            // Ranges are half-open [start, end): $100..$106 and $104..$108 overlap, but $100..$106
            // and $106..$10A only touch and are accepted.
            if (start < otherEnd && other < end)
            {
                throw new NotSupportedException($"command {command.Index:X2} at ${start:X}..${end:X} overlaps a command decoded at ${other:X}..${otherEnd:X} (a jump into the middle of a command)");
            }
        }
        _covered[start] = end;
    }

    private static NotSupportedException Refuse(uint address, int index, string what)
        => new NotSupportedException($"script command {index:X2} at ${address:X}: {what}");

    /// <summary>
    /// Reads the command at an address, returning it and the address of the
    /// next one. Branch targets become labels as they are read.
    /// </summary>
    private (ScriptCommand Command, uint End) ReadCommand(uint address)
    {
        Cursor c = new Cursor(_rom, address);
        int word = c.U16();
        ScriptCommand command = Read(c, address, word);
        // End is the first byte after the operands, and it is where fall-through decoding
        // continues.
        return (command, c.Position);
    }

    private ScriptCommand Read(Cursor c, uint at, int word)
    {
        // The terminator is one exact word.
        if (word == 0xFFFF)
        {
            return new End();
        }

        // A word with bit 15 set is a wait carried in its low byte; bits 8-14
        // must be clear.
        if ((word & 0x8000) != 0)
        {
            if ((word & 0x7F00) != 0)
            {
                throw Refuse(at, word, "a wait word with bits 8-14 set");
            }
            // For example, $8005 is a wait of 5.
            return new Wait(word & 0xFF);
        }

        // With bit 15 clear, the word is 0..$7FFF, and only $00..$59 are table slots.
        if (word >= TableSlots)
        {
            throw Refuse(at, word, "command index beyond the 90-slot table");
        }

        // C# evaluates arguments left to right, so the order of the c.U8/c.U16/c.U32 calls inside
        // each constructor call is the operand byte order in ROM; reordering parameters changes
        // what is read.
        switch (word)
        {
            case 0x00:
                return new SingleTextbox(c.U8(), c.U8());
            case 0x01:
                return new SingleTextboxWithNames(c.U8(), c.U8(), c.U16(), c.U16());
            case 0x02:
                return new Textbox(c.U8(), c.U8());
            case 0x03:
                return new TextboxWithNames(c.U8(), c.U8(), c.U16(), c.U16());
            case 0x04:
                return new SetTextIndex(c.U16());
            case 0x05:
                return new PlaySound(c.U16());
            // These slots have no operands, and the index is kept so each one re-encodes to its
            // own slot.
            case 0x06 or 0x38 or (>= 0x4C and <= 0x4F) or (>= 0x57 and <= 0x59):
                return new NoOp(word);
            case 0x07:
                return new Warp(c.U8(), c.U8(), c.U8(), c.U8());
            case 0x08:
            {
                int w = c.U16();
                // Bit 15 becomes the flag and the low byte the value. For example, $8003 gives 3,
                // true.
                return new JoinForce(w & 0xFF, (w & 0x8000) != 0);
            }
            case 0x09:
                return new HideTextAndPortrait();
            case 0x0A:
                return ReadNative(c);
            case 0x0B:
                // The full 32-bit operand is the target, and LabelFor queues it for decoding if it
                // is new.
                return new Jump(LabelFor(c.U32()));
            case 0x0C:
                return new JumpIfFlagSet(c.U16(), LabelFor(c.U32()));
            case 0x0D:
                return new JumpIfFlagClear(c.U16(), LabelFor(c.U32()));
            case 0x0E:
                return new JumpIfInDefeatedList(Entity(c), LabelFor(c.U32()));
            case 0x0F:
                return new JumpIfCharacterDead(Entity(c), LabelFor(c.U32()));
            case 0x10:
            {
                int index = c.U16();
                return new SetFlag(index, Canonical(c.U16(), 0xFFFF, at, word, "set/clear word"));
            }
            case 0x11:
                return new PromptYesNo();
            case 0x12:
                return new ContextMenu(c.U16());
            case 0x13:
                return new SetStoryFlag(c.U16());
            // Inline actscript: entity byte, wait byte, then words up to and
            // including the $8080 terminator.
            case 0x14:
            {
                int entity = c.U8();
                bool waitImmediate = Canonical(c.U8(), 0xFF, at, word, "wait byte");
                List<byte> stream = new List<byte>();
                while (true)
                {
                    int step = c.U16();
                    // The word is stored big-endian, high byte first, and the $8080 terminator
                    // stays in the stream. The terminator is found only at even offsets from the
                    // stream start.
                    stream.Add((byte)(step >> 8));
                    stream.Add((byte)step);
                    if (step == 0x8080)
                    {
                        break;
                    }
                }
                return new SetEntityActscriptInline(entity, waitImmediate, stream);
            }
            case 0x15:
            {
                int entity = c.U8();
                bool waitImmediate = Canonical(c.U8(), 0xFF, at, word, "wait byte");
                return new SetEntityActscript(entity, waitImmediate, new ActscriptRef(Intern(_actscripts, c.U32())));
            }
            case 0x16:
                return new WaitUntilEntityIdle(Entity(c));
            case 0x17:
                return new SetPositionWithFlash(c.U8(), c.U8(), c.U8(), c.U8());
            case 0x18:
                return new FlashEntityWhite(Entity(c), c.U16());
            case 0x19:
                return new SetPosition(c.U8(), c.U8(), c.U8(), c.U8());
            case 0x1A:
                return new SetSprite(Entity(c), c.U16());
            case 0x1B:
                return new StartEntityAnimation(Entity(c));
            case 0x1C:
                return new StopEntityAnimation(Entity(c));
            case 0x1D:
                return new ShowPortrait(c.U8(), c.U8());
            case 0x1E:
                return new HidePortrait();
            case 0x1F:
                return new AddDefeatedAlly(Entity(c));
            case 0x20:
                return new UpdateDefeatedAllies();
            case 0x21:
                return new ReviveAlly(Entity(c));
            case 0x22:
                return new AnimateEntityTransition(Entity(c), c.U16());
            case 0x23:
                return new SetFacing(c.U8(), c.U8());
            case 0x24:
                return new SetCameraTarget(c.U16());
            case 0x25:
                return new CloneEntity(Entity(c), Entity(c));
            case 0x26:
                return new NodHead(Entity(c));
            case 0x27:
                return new ShakeHead(Entity(c));
            case 0x28:
                return new MoveEntityNextToPlayer(Entity(c), c.U16());
            case 0x29:
            {
                int w = c.U16();
                // The flag is true when bit 15 is clear. For example, $0005 gives entity 5, true,
                // and $8005 gives entity 5, false.
                return new SetEntityDestination(w & 0xFF, c.U16(), c.U16(), (w & 0x8000) == 0);
            }
            case 0x2A:
                return new EntityShiver(Entity(c));
            case 0x2B:
                return new InitializeNewEntity(Entity(c), c.U8(), c.U8(), c.U8(), c.U8());
            case 0x2C:
            {
                int w = c.U16();
                // The low byte is the first argument and the high byte (0..255) the last. The
                // entity word is read after this word.
                return new FollowEntity(w & 0xFF, Entity(c), c.U16(), w >> 8);
            }
            case 0x2D:
                return ReadActionSequence(c, at, word);
            case 0x2E:
                return new HideEntity(Entity(c));
            case 0x2F:
                return new Fly(Entity(c), Canonical(c.U16(), 0xFFFF, at, word, "layer word"));
            case 0x30:
                return new RemoveEntityShadow(Entity(c));
            case 0x31:
                return new MoveEntityAboveEntity(Entity(c), Entity(c));
            case 0x32:
                return new SetCameraDestination(c.U16(), c.U16());
            case 0x33:
                return new SetQuake(c.U16());
            case 0x34:
                return new SetBlocks(c.U8(), c.U8(), c.U8(), c.U8(), c.U8(), c.U8());
            case 0x35:
                return new SetBlocksVar(c.U8(), c.U8(), c.U8(), c.U8(), c.U8(), c.U8());
            case 0x36:
                return new ResetMap();
            case 0x37:
                return new LoadMapAndFadeIn(c.U16(), c.U16(), c.U16());
            case 0x39:
                return new FadeInFromBlack();
            case 0x3A:
                return new FadeOutToBlack();
            case 0x3B:
                return new SlowFadeInFromBlack();
            case 0x3C:
                return new SlowFadeOutToBlack();
            case 0x3D:
                return new TintMap();
            case 0x3E:
                return new FlickerOnce();
            case 0x3F:
                return new FadeMapOutToWhite();
            case 0x40:
                return new FadeMapInFromWhite();
            case 0x41:
                return new FlashScreenWhite(c.U16());
            case 0x42:
                return new LoadMapEntities(ListFor(c.U32(), true));
            case 0x43:
                return new RoofEvent(c.U16(), c.U16());
            case 0x44:
                return new ReloadEntities(ListFor(c.U32(), false));
            case 0x45:
                return new SetCameraSpeed(c.U16());
            case 0x46:
                return new ReloadMap(c.U16(), c.U16());
            case 0x47:
                return new StepEvent(c.U16(), c.U16());
            case 0x48:
                return new LoadMap(c.U16(), c.U16(), c.U16());
            case 0x49:
                return new LoadEntitiesFromMapSetup(c.U16(), c.U16(), c.U16());
            case 0x4A:
                return new FadeInFromBlackHalf();
            case 0x4B:
                return new FadeOutToBlackHalf();
            case 0x50:
                return new SetEntitySize(Entity(c), c.U16());
            case 0x51:
                return new JoinBattleParty(Entity(c));
            case 0x52:
                return new FaceEntity(Entity(c), Entity(c));
            case 0x53:
                return new SetPriority(Entity(c), c.U16());
            case 0x54:
                return new JoinForceAi(Entity(c), Canonical(c.U16(), 0xFFFF, at, word, "AI word"));
            case 0x55:
                return new ResetCharacterBattleStats();
            case 0x56:
                return new AddFollower(Entity(c));
            default:
                throw Refuse(at, word, "no decoder for this slot");
        }
    }

    /// <summary>
    /// Reads a whole word and keeps only its low byte, so the high byte is skipped.
    /// </summary>
    private static int Entity(Cursor c) => c.U16() & 0xFF;

    /// <summary>
    /// Reads a flag stored as 0 (false) or its canonical true value; any
    /// other value is refused, so the rebuild stays byte-exact.
    /// </summary>
    private static bool Canonical(int value, int trueValue, uint at, int index, string what)
    {
        // With trueValue $FFFF, 0 gives false, $FFFF gives true, and $0001 is refused.
        if (value == 0)
        {
            return false;
        }
        if (value != trueValue)
        {
            throw Refuse(at, index, $"{what} is ${value:X}, expected 0 or ${trueValue:X}");
        }
        return true;
    }

    /// <summary>
    /// Reads a native call target: a known routine becomes a
    /// <see cref="CallNative"/>, any other address an interned unknown native.
    /// </summary>
    private SF2.Core.Script.ScriptCommand ReadNative(Cursor c)
    {
        uint target = c.U32();
        if (!NativeRoutines.TryGet(target, out NativeRoutine routine))
        {
            // The same unknown target always interns to the same id.
            return new CallUnknownNative(new UnknownNativeRef(Intern(_unknownNatives, target)));
        }
        return new CallNative(routine);
    }

    /// <summary>
    /// Reads an entity action sequence: the entity byte, the wait-immediate
    /// byte, then two-byte action records up to the $8080 terminator.
    /// </summary>
    private static ScriptCommand ReadActionSequence(Cursor c, uint at, int word)
    {
        int entity = c.U8();
        bool waitImmediate = Canonical(c.U8(), 0xFF, at, word, "wait byte");
        List<EntityAction> actions = new List<EntityAction>();
        while (true)
        {
            int op = c.U8();
            int extra = c.U8();
            if ((op & 0x80) != 0)
            {
                // Any op with bit 7 set ends the list, but only the exact pair $80 $80 is
                // accepted.
                if (op != 0x80 || extra != 0x80)
                {
                    throw Refuse(at, word, $"action list terminator is ${op:X2}{extra:X2}, expected $8080");
                }
                break;
            }
            // Only the low four bits of the op name the action.
            if ((op & 0xF0) != 0)
            {
                throw Refuse(at, word, $"action op ${op:X2} has bits 4-6 set (the engine ignores them; the data never sets them)");
            }
            // The extra byte is signed, so op $03, extra $FE gives action kind 3 with -2.
            actions.Add(new EntityAction((EntityActionKind)(op & 0x0F), (sbyte)extra));
        }
        return new EntityActionSequence(entity, waitImmediate, actions);
    }

    /// <summary>
    /// Decodes one entity list. A list with a header begins with three words;
    /// the rest are bare.
    /// </summary>
    private EntityList ReadEntityList(uint address, EntityListLabel label, bool withHeader)
    {
        Cursor c = new Cursor(_rom, address);
        // The three header words are read before the first entity record.
        MainEntityStart? start = withHeader ? new MainEntityStart(c.U16(), c.U16(), c.U16()) : null;
        List<MapEntity> entities = new List<MapEntity>();
        while (true)
        {
            int head = c.U8();
            if (head == 0xFF)
            {
                if (c.U8() != 0xFF)
                {
                    // Position - 1 is the address of the second terminator byte.
                    throw new NotSupportedException($"entity list at ${address:X}: terminator at ${c.Position - 1:X} is not $FFFF");
                }
                break;
            }
            // An entity record is eight bytes: head, column, row, direction, then a big-endian
            // longword.
            int column = c.U8();
            int row = c.U8();
            int direction = c.U8();
            uint longword = c.U32();
            EntityBehavior behavior;
            if ((longword & 0x80000000) == 0)
            {
                // A longword with the sign bit clear is an actscript address.
                behavior = new RunsActscript(new ActscriptRef(Intern(_actscripts, longword)));
            }
            else
            {
                uint low24 = longword & 0x00FFFFFF;
                if ((longword >> 24) == 0xFF)
                {
                    // A top byte of $FF marks a random walk; the three low
                    // bytes are its parameters.
                    behavior = new RandomWalk((int)(longword >> 16) & 0xFF, (int)(longword >> 8) & 0xFF, (int)longword & 0xFF);
                }
                else
                {
                    // Otherwise the top byte is kept as a value and the low
                    // 24 bits address a walk path.
                    behavior = new WalksPath((int)(longword >> 24), new WalkPathRef(Intern(_walkPaths, low24)));
                }
            }
            entities.Add(new MapEntity(head, column, row, direction, behavior));
        }
        return new EntityList(label, start, entities);
    }

    /// <summary>
    /// A read cursor over the ROM's big-endian bytes.
    /// </summary>
    private sealed class Cursor
    {
        private readonly RomImage _rom;

        /// <summary>
        /// Creates a cursor at an address.
        /// </summary>
        public Cursor(RomImage rom, uint position)
        {
            _rom = rom;
            Position = position;
        }

        /// <summary>
        /// The ROM address of the next byte to read.
        /// </summary>
        public uint Position { get; private set; }

        /// <summary>
        /// Reads the next byte and advances, failing loudly at the end of the ROM.
        /// </summary>
        public int U8()
        {
            // Reading at or past the ROM length throws here, so a missing terminator fails with
            // the address.
            if (Position >= _rom.Length)
            {
                throw new NotSupportedException($"script runs past the end of the ROM at ${Position:X}");
            }
            return _rom.U8(Position++);
        }

        /// <summary>
        /// Reads the next 16-bit big-endian word.
        /// </summary>
        public int U16()
        {
            int high = U8();
            // The high byte is read first because the ROM is big-endian. For example, bytes 12 34
            // give $1234.
            return (high << 8) | U8();
        }

        /// <summary>
        /// Reads the next 32-bit big-endian longword.
        /// </summary>
        public uint U32()
        {
            uint high = (uint)U16();
            // For example, bytes 12 34 56 78 give $12345678.
            return (high << 16) | (uint)U16();
        }
    }
}
