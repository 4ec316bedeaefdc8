using System.Collections.Immutable;
using SF2.Core.Data.MapSetups;
using SF2.Core.Script;

namespace SF2.Import.MapSetups;

/// <summary>
/// Reads the file the disassembly calls mapdata/mapfiles.asm.
/// </summary>
public static class MapSetupTablesImporter
{
    // mapfile_control_table has 79 rows; the importer reads rows until the ROM
    // terminates, so this is checked against the terminator rather than trusted
    // as the reader's bound.
    private const int MapCount = 79;

    /// <summary>Reads every flag- and guard-keyed fragment both dialog events consult.</summary>
    public static DecodedMapSetupTables Import(RomImage rom) => new Reader(rom).Read();

    /// <summary>
    /// State for one import. Import builds a fresh Reader on each call, so every id counter starts
    /// at zero and ids never carry over between imports.
    /// </summary>
    private sealed class Reader
    {
        private readonly RomImage rom;

        // Code the handler offsets point at, interned by address. Two variants
        // that name the same address must name the same definition: a dialog
        // run looks a definition up by reference equality before its execution
        // flag, so a variant rebuilt around a fresh copy of the same row would
        // run the handler on every frame forever instead of once.
        private readonly Dictionary<uint, int> _handlers = new();
        /// <summary>
        /// Interned the same way as handlers. Ids are handed out in first-seen order, so the first
        /// actscript address met gets 0 and the next new one gets 1.
        /// </summary>
        private readonly Dictionary<uint, int> _actscripts = new();
        private readonly Dictionary<uint, int> _walkPaths = new();

        /// <summary>
        /// Groups and rows are appended together, so index i in each describes the same map row.
        /// </summary>
        private readonly ImmutableArray<MapSetupGroup>.Builder _groups =
            ImmutableArray.CreateBuilder<MapSetupGroup>();
        private readonly ImmutableArray<MapSetupRowAddresses>.Builder _rows =
            ImmutableArray.CreateBuilder<MapSetupRowAddresses>();

        public Reader(RomImage rom) => this.rom = rom;

        /// <summary>
        /// Each row is a 2-byte map number and a 4-byte pointer to the default variant, then zero
        /// or more 6-byte (flag, pointer) pairs closed by $FFFD. The whole table is closed by
        /// $FFFF.
        /// </summary>
        public DecodedMapSetupTables Read()
        {
            var address = 0x0004_F6E2u;

            while (true)
            {
                var map = rom.U16(address);
                if (map == 0xFFFF)
                {
                    // Step past the $FFFF so the address ends one past the table, which is what
                    // the end check below compares.
                    address += 2;
                    break;
                }

                // Map numbers 0 to 78 are accepted; 79 or above aborts the import.
                if (map >= MapCount)
                    throw new InvalidDataException(
                        $"MapSetups row at 0x{address:X} names map {map}; the ROM has {MapCount} maps.");

                var (defaultSetup, defaultVariant) = ReadVariant(Pointer(address + 2));
                // A row header is the 2-byte map word plus the 4-byte pointer.
                address += 6;

                var rowVariants = ImmutableArray.CreateBuilder<FlaggedMapSetupAddresses>();
                var flagged = ImmutableArray.CreateBuilder<FlaggedMapSetup>();

                while (true)
                {
                    var flag = rom.U16(address);
                    // A row with no flagged variants is just the map word, the default pointer and
                    // $FFFD, which is 8 bytes.
                    if (flag == 0xFFFD)
                    {
                        address += 2;
                        break;
                    }

                    var (setup, variant) = ReadVariant(Pointer(address + 2));
                    address += 6;

                    // Both lists grow in step and keep ROM order, so entry i of each is the same
                    // flagged variant.
                    rowVariants.Add(new FlaggedMapSetupAddresses(flag, variant));
                    flagged.Add(new FlaggedMapSetup(flag, setup));
                }

                _groups.Add(new MapSetupGroup(map, defaultSetup, flagged.ToImmutable()));
                _rows.Add(new MapSetupRowAddresses(map, defaultVariant, rowVariants.ToImmutable()));
            }

            // Meeting the $FFFF anywhere but here means a row was misread or the table is not the
            // expected size.
            if (address != 0x0004_FA70u)
                throw new InvalidDataException(
                    $"MapSetups ends at 0x{address:X}; the table's last byte is 0x{0x0004_FA70u:X}.");

            // Each Invert maps an interned id back to the ROM address it stands for.
            return new DecodedMapSetupTables(
                new MapSetupTables(_groups.ToImmutable()),
                _rows.ToImmutable(),
                Invert(_handlers),
                Invert(_actscripts),
                Invert(_walkPaths));
        }

        /// <summary>
        /// Only the pointed-at start address is checked against the ROM length, not the extent of
        /// what is read from it.
        /// </summary>
        private uint Pointer(uint at)
        {
            var address = rom.U32(at);
            if (address >= rom.Length)
                throw new InvalidDataException(
                    $"Map setup pointer at 0x{at:X} is 0x{address:X}, outside the ROM.");
            return address;
        }

        /// <summary>
        /// A variant table is six consecutive 4-byte pointers (24 bytes): entities, entity events,
        /// zone events, area descriptions, item events, handler.
        /// </summary>
        private (MapSetup Setup, MapSetupVariantAddresses Addresses) ReadVariant(uint table)
        {
            var entities = Pointer(table);
            var entityEvents = Pointer(table + 4);
            var zoneEvents = Pointer(table + 8);
            var areaDescriptions = Pointer(table + 12);
            var itemEvents = Pointer(table + 16);
            var handler = Pointer(table + 20);

            // Area descriptions are read before the arguments below, and the arguments run left to
            // right. Together that fixes the first-seen order of handler ids, so reordering these
            // calls renumbers the ids.
            var (areaDescriptionSection, areaDescriptionCode) = ReadAreaDescriptions(areaDescriptions);

            var setup = new MapSetup(
                ReadEntities(entities),
                ReadEntityEvents(entityEvents),
                ReadZoneEvents(zoneEvents),
                areaDescriptionSection,
                ReadItemEvents(itemEvents),
                Handler(handler));

            // areaDescriptionCode is null when the area-description code is a bare rts.
            var addresses = new MapSetupVariantAddresses(
                table, entities, entityEvents, zoneEvents,
                areaDescriptions, itemEvents, handler,
                areaDescriptionCode);

            return (setup, addresses);
        }

        // An entity list (map_entities.asm): records terminated by $FFFF.
        private ImmutableArray<MapEntity> ReadEntities(uint address)
        {
            var entities = ImmutableArray.CreateBuilder<MapEntity>();
            var at = address;

            while (true)
            {
                // A record is 8 bytes: x, y, frame, facing, then a 4-byte behavior word.
                var x = rom.U8(at);
                if (x == 0xFF)
                {
                    // An $FF x byte followed by anything but $FF is refused rather than read as a
                    // record.
                    if (rom.U8(at + 1) != 0xFF)
                        throw new NotSupportedException(
                            $"entity list at 0x{address:X}: terminator at 0x{at:X} is not $FFFF");
                    break;
                }

                var y = rom.U8(at + 1);
                var frame = rom.U8(at + 2);
                var facing = rom.U8(at + 3);

                // The loader keeps only six bits of each cell (mapfunctions.asm:
                // 50, :53), so a byte with a high bit set is not a field beside
                // the cell but a different cell. Refused the way the other
                // byte-wide fields are, rather than read back as the six bits
                // the loader sees.
                if ((x | y) > 0x3F)
                    throw new InvalidDataException(
                        $"entity list at 0x{address:X}: record {entities.Count} at 0x{at:X} is at X={x}, Y={y}, and the loader masks both to " +
                        "six bits (mapfunctions.asm:50, :53): the cell the data means is not the byte it holds");

                // Bit 31 clear: the whole word is an actscript address. Top byte $FF: random walk,
                // e.g. $FF030205 gives origin X 3, origin Y 2, range 5. Otherwise the top byte is the
                // tag and the low 24 bits a path, e.g. $82012345 gives tag 130 and path $012345.
                var word = rom.U32(at + 4);

                EntityBehavior behavior;
                if ((word & 0x8000_0000) == 0)
                {
                    behavior = new RunsActscript(new ActscriptRef(Intern(_actscripts, word)));
                }
                else if (word >> 24 == 0xFF)
                {
                    behavior = new RandomWalk(
                        OriginX: (int)(word >> 16 & 0xFF),
                        OriginY: (int)(word >> 8 & 0xFF),
                        Range: (int)(word & 0xFF));
                }
                else
                {
                    behavior = new WalksPath(
                        Tag: (int)(word >> 24),
                        Path: new WalkPathRef(Intern(_walkPaths, word & 0x00FF_FFFF)));
                }

                entities.Add(new MapEntity(x, y, frame, facing, behavior));
                at += 8;
            }

            return entities.ToImmutable();
        }

        // EntityEventTable (map_entity_event_table_start): one byte an entity,
        // one an option bitfield, then a handler offset measured from the start
        // of this table.
        private EntityEventTable? ReadEntityEvents(uint address)
        {
            if (rom.U16(address) == 0x4E75) // a bare rts for the map with no rows
                return null;

            var events = ImmutableArray.CreateBuilder<MapSetupEntityEvent>();
            var at = address;

            while (true)
            {
                // The $FD row is decoded in full before the test, because its options and handler
                // become the default row that ends the table.
                var entityId = rom.U8(at);
                var options = EntityEventOptions.FromByte(rom.U8(at + 1));
                // Offsets are signed 16-bit and measured from the table start, not from the row.
                // Table $10000 with offset $FFF0 gives $FFFF0.
                var handler = HandlerAt(address, at + 2);

                if (entityId == 0xFD)
                    return new EntityEventTable(events.ToImmutable(), new DefaultMapSetupEntityEvent(options, Handler(handler)));

                events.Add(new MapSetupEntityEvent(entityId, options, Handler(handler)));
                at += 4;
            }
        }

        private ZoneEventTable? ReadZoneEvents(uint address)
        {
            if (rom.U16(address) == 0x4E75)
                return null;

            var events = ImmutableArray.CreateBuilder<MapSetupZoneEvent>();
            var at = address;

            while (true)
            {
                var moveId = rom.U8(at);
                var zoneId = rom.U8(at + 1);
                var handler = HandlerAt(address, at + 2);

                // $FD in the move byte ends the list; that row's handler is the fallback and its
                // zone byte is not kept.
                if (moveId == 0xFD)
                    return new ZoneEventTable(events.ToImmutable(), Handler(handler));

                events.Add(new MapSetupZoneEvent(WildcardOrNull(moveId), WildcardOrNull(zoneId), Handler(handler)));
                at += 4;
            }
        }

        private ItemEventTable? ReadItemEvents(uint address)
        {
            if (rom.U16(address) == 0x4E75)
                return null;

            var events = ImmutableArray.CreateBuilder<MapSetupItemEvent>();
            var at = address;

            while (true)
            {
                // Rows are 6 bytes. The flag byte is kept as read, so $FF there is a value, not
                // "any".
                var moveId = rom.U8(at);
                var itemId = rom.U8(at + 1);
                var facing = rom.U8(at + 2);
                var flag = rom.U8(at + 3);
                var handler = HandlerAt(address, at + 4);

                if (moveId == 0xFD)
                    return new ItemEventTable(events.ToImmutable(), Handler(handler));

                events.Add(new MapSetupItemEvent(
                    WildcardOrNull(moveId),
                    WildcardOrNull(itemId),
                    WildcardOrNull(facing),
                    flag,
                    Handler(handler)));

                at += 6;
            }
        }

        // doMapDescriptionCheck's preamble (mapfunctions.asm:240-245), or a bare
        // rts for the map that names none. Returns the section paired with the
        // ROM address of the entry table its lea points at.
        private (AreaDescriptionSection? Section, uint? CodeAddress) ReadAreaDescriptions(uint code)
        {
            if (rom.U16(code) == 0x4E75)
                return (null, null);

            // The accepted template is 16 bytes, checked word by word: $363C imm, $41FA d16,
            // $4E71, $4EF9 then a 32-bit target.
            if (rom.U16(code) != 0x363C)
                throw Refuse(code, "does not start with move.w #base,d3");

            var baseValue = rom.U16(code + 2);

            if (rom.U16(code + 4) != 0x41FA)
                throw Refuse(code, "does not point a0 at its table with lea d16(pc),a0");

            var tableOffset = unchecked((short)rom.U16(code + 6));
            // On the 68000 a PC-relative displacement counts from its own extension word, code+6.
            // Code $20000 with d16 $0010 gives entries at $20016; a negative d16 reaches
            // backwards.
            var entriesAddress = (uint)(code + 6 + tableOffset);

            if (rom.U16(code + 8) != 0x4E71)
                throw Refuse(code, "does not put a nop before its jump");

            if (rom.U16(code + 10) != 0x4EF9 || rom.U32(code + 12) != 0x4_7722)
                throw Refuse(code, "does not jump to DisplayAreaDescription");

            return (new AreaDescriptionSection(baseValue, ReadAreaDescriptionEntries(entriesAddress)), entriesAddress);
        }

        private ImmutableArray<MapSetupAreaDescription> ReadAreaDescriptionEntries(uint address)
        {
            var entries = ImmutableArray.CreateBuilder<MapSetupAreaDescription>();
            var at = address;

            while (true)
            {
                // Entries are 6 bytes. $FD in the left byte ends the list before any other byte of
                // that entry is read.
                var left = rom.U8(at);
                if (left == 0xFD)
                    break;

                var top = rom.U8(at + 1);
                var right = rom.U8(at + 2);
                var type = rom.U8(at + 3);

                AreaDescriptionAction action;
                // A nonzero type makes bytes 4-5 a handler offset from the entry table's start.
                // Type zero makes them an investigation kind and a description index.
                if (type != 0)
                {
                    action = new RunsAreaDescriptionHandler(
                        Handler(HandlerAt(address, at + 4)));
                }
                else
                {
                    action = new InvestigatedArea(
                        InvestigationKind: rom.U8(at + 4),
                        DescriptionIndex: rom.U8(at + 5));
                }

                entries.Add(new MapSetupAreaDescription(left, top, right, action));
                at += 6;
            }

            return entries.ToImmutable();
        }

        // $FF is "any" at these fields. Modelling it as nullable stops the
        // engine comparing against $FF.
        private static int? WildcardOrNull(int value) => value == 0xFF ? null : value;

        /// <summary>
        /// Adding a negative offset to a small table address wraps to a large uint, which the
        /// ROM-length check in Handler then rejects.
        /// </summary>
        private uint HandlerAt(uint table, uint offsetAddress)
            => (uint)(table + (short)rom.U16(offsetAddress));

        private MapEventHandlerRef Handler(uint address)
        {
            if (address >= rom.Length)
                throw new InvalidDataException(
                    $"map setup handler 0x{address:X} is outside the ROM.");

            return new MapEventHandlerRef(Intern(_handlers, address));
        }

        /// <summary>
        /// Ids are dense from 0 in first-seen order, and a repeated address gets its existing id
        /// back.
        /// </summary>
        private int Intern(Dictionary<uint, int> ids, uint address)
        {
            if (address >= rom.Length)
                throw new InvalidDataException(
                    $"map setup data names 0x{address:X}, outside the ROM.");

            if (!ids.TryGetValue(address, out var id))
            {
                id = ids.Count;
                ids[address] = id;
            }

            return id;
        }

        private static NotSupportedException Refuse(uint code, string what)
            => new(
                $"area-description section at 0x{code:X} {what}; the engine only reads the vanilla template " +
                "move.w #base,d3 / lea d16(pc),a0 / nop / jmp DisplayAreaDescription, or a bare rts.");

        /// <summary>
        /// Intern never gives two addresses the same id, so the inverted keys are unique and
        /// ToDictionary cannot meet a duplicate.
        /// </summary>
        private static Dictionary<int, uint> Invert(Dictionary<uint, int> ids)
            => ids.ToDictionary(p => p.Value, p => p.Key);
    }
}
