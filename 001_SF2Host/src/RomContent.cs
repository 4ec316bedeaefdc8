namespace SF2.Host;

using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.MapSetups;
using SF2.Core.Field;
using SF2.Core.Field.Events;
using SF2.Core.Field.Rules;
using SF2.Core.Data.Maps;
using SF2.Core.Data.Services;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Core.Sound;
using SF2.Core.Text;
using SF2.Import;
using SF2.Import.BattleTables;
using SF2.Import.Game;
using SF2.Import.Graphics;
using SF2.Import.Maps;
using SF2.Import.MapSetups;
using SF2.Import.Script;
using SF2.Import.Services;
using SF2.Import.Text;
using SF2.Host.Options;
using SF2.Core.Grass;

/// <summary>The ROM content the host plays: the battle map, the palettes, the combatant-screen
/// graphics, the menus and the rules the engine runs by.
/// <para>Build it once per ROM and battle. Only the supported ROM image is accepted; most parts are
/// imported on first use and cached.</para></summary>
public sealed partial class RomContent
{
    /// <summary>
    /// This is lowercase hex because it is compared by plain string equality with
    /// Convert.ToHexStringLower output. An uppercase constant would never match.
    /// </summary>
    private const string SupportedRomSha256 = "9adf662d09881f58ec37d174ab01e87a7fcfb24700b5f84b26c0cd4f351509e9";

    private readonly RomImage _rom;
    private readonly IReadOnlyList<string> _enemyNames;

    /// <summary>
    /// Parts every battle needs are imported here eagerly; everything else below loads on first
    /// use.
    /// </summary>
    private RomContent(RomImage rom, int battle)
    {
        _rom = rom;
        Battle = battle;
        BattleMap = Perf.Time("content.battlemap", () => BattleMapGraphicsImporter.Import(rom, battle));
        SpritePalette = Perf.Time("content.sprites", () => MapSpriteImporter.ImportPalette(rom));
        CombatantSprites = Perf.Time("content.combatant-sprites", () => CombatantMapSpriteImporter.Import(rom));
        _enemyNames = CombatantMapSpriteImporter.ImportEnemyNames(rom);
        Ui = Perf.Time("content.ui", () => BattleUiImporter.Import(rom));
        BattleData = Perf.Time("content.battledata", () => BattleDataImporter.Import(rom));
        // The tester option is read once here, so changing it later does not reprice the
        // BattleData already imported.
        if (Options.HostOptions.State.TesterApples)
        {
            BattleData = TesterApples.Prices(BattleData);
        }
        // This is taken after the tester swap, so the names come from whatever BattleData ends up
        // holding.
        ClassNames = [.. BattleData.Classes.Definitions.Select(c => c.Name)];
        Fade = FadeTableImporter.Import(rom);
        // This reads BattleMap, so it must stay after the battle map import.
        MapAreas = MapAreaImporter.Import(rom, BattleMap.Area.Map);
        MemberLayouts = MemberScreenImporter.Import(rom);
        BattlefieldMenu = MemberScreenImporter.ImportBattlefieldMenu(rom);
        // Only the caravan menu import is timed under "content.menus".
        CaravanMenu = Perf.Time("content.menus", () => ServiceScreenImporter.ImportDiamondMenu(rom, 7));
        DepotMenu = ServiceScreenImporter.ImportDiamondMenu(rom, 8);
        ItemMenu = ServiceScreenImporter.ImportDiamondMenu(rom, 3);
        FieldMenu = ServiceScreenImporter.ImportFieldMenu(rom);
    }

    /// <summary>Loads the ROM at <paramref name="path"/> for one battle; throws for an unsupported image.</summary>
    public static RomContent Load(string path, int battle)
    {
        // This is checked first so that a missing file fails with its path before any read.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("ROM not found at " + path + ".", path);
        }
        using (Perf.Measure($"content.load b{battle}"))
        {
            // The bytes are checked before RomImage is built, so an unsupported image never
            // reaches the importers.
            return new RomContent(new RomImage(SupportedBytes(path)), battle);
        }
    }

    /// <summary>Loads a ROM image held in memory for one battle; throws for an unsupported image.</summary>
    public static RomContent Load(byte[] rom, int battle)
    {
        using (Perf.Measure($"content.load b{battle}"))
        {
            return new RomContent(new RomImage(SupportedBytes(rom, "in memory")), battle);
        }
    }

    /// <summary>Whether the file at <paramref name="path"/> is the supported ROM; unreadable files are not.</summary>
    public static bool IsSupported(string path)
    {
        if (path.Contains("://", StringComparison.Ordinal) || Godot.OS.GetName() == "Android")
        {
            try
            {
                // This branch skips the header check and hashes the whole file. The
                // FileNotFoundException from a failed open is an IOException, so it gives false.
                return IsSupported(ReadGodotBytes(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        try
        {
            // The cheap header check runs first, so unrelated files are rejected before being read
            // whole and hashed.
            if (!File.Exists(path) || !RomHeader.IsSupportedRom(path))
            {
                return false;
            }
            return IsSupportedImage(File.ReadAllBytes(path));
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Whether a ROM image held in memory is the supported ROM.</summary>
    public static bool IsSupported(byte[] rom)
    {
        try
        {
            // Only IOException is turned into false; any other exception from the checks
            // propagates.
            return RomHeader.IsSupportedRom(rom) && IsSupportedImage(rom);
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static byte[] SupportedBytes(string path) => SupportedBytes(File.ReadAllBytes(path), path);

    /// <summary>The image with its release title restored, checked against the supported ROM's hash.</summary>
    private static byte[] SupportedBytes(byte[] bytes, string source = "in memory")
    {
        // The hash is taken over the image with its release title written back, so images that
        // differ only in the title compare equal. The restored image, not the input, is what gets
        // returned and loaded.
        byte[] image = RomHeader.WithReleaseTitle(bytes);
        string hash = Convert.ToHexStringLower(SHA256.HashData(image));
        if (hash != SupportedRomSha256)
        {
            // The reported length is that of the input bytes, before the title is restored.
            throw new InvalidDataException(
                $"Unsupported ROM {source} ({bytes.Length} bytes): sha256 {hash} (domestic title restored), expected {SupportedRomSha256} (Shining Force II, USA).");
        }
        return image;
    }

    private static bool IsSupportedImage(byte[] bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(RomHeader.WithReleaseTitle(bytes))) == SupportedRomSha256;

    /// <summary>The supported ROM's bytes read from <paramref name="path"/>.</summary>
    public static byte[] RomBytes(string path)
    {
        if (path.Contains("://", StringComparison.Ordinal) || Godot.OS.GetName() == "Android")
        {
            return SupportedBytes(ReadGodotBytes(path), path);
        }
        return SupportedBytes(path);
    }

    private static byte[] ReadGodotBytes(string path)
    {
        // Godot's Open returns null on failure, and GetOpenError supplies the reason for the
        // message.
        using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read)
            ?? throw new FileNotFoundException($"Cannot open {path}: {Godot.FileAccess.GetOpenError()}.", path);
        // This reads the whole file, with the length cast from ulong to long for GetBuffer.
        return file.GetBuffer((long)file.GetLength());
    }

    /// <summary>The supported ROM's bytes from an image held in memory.</summary>
    public static byte[] RomBytes(byte[] rom) => SupportedBytes(rom, "in memory");

    /// <summary>The battle's tables, with tester prices when the host runs tester apples.</summary>
    public BattleData BattleData { get; }

    /// <summary>The battlefield menu.</summary>
    public BattlefieldMenuGraphics BattlefieldMenu { get; }

    /// <summary>The caravan menu.</summary>
    public BattlefieldMenuGraphics CaravanMenu { get; }

    /// <summary>The depot menu.</summary>
    public BattlefieldMenuGraphics DepotMenu { get; }

    /// <summary>The item menu.</summary>
    public BattlefieldMenuGraphics ItemMenu { get; }

    /// <summary>The field menu.</summary>
    public BattlefieldMenuGraphics FieldMenu { get; }

    /// <summary>The church and shop menus and the shop screen.</summary>
    public ServiceScreenGraphics Services =>
        _services ??= new(
            ServiceScreenImporter.ImportDiamondMenu(_rom, 5), // home/church
            ServiceScreenImporter.ImportDiamondMenu(_rom, 6), // shop
            ServiceScreenImporter.ImportShopScreen(_rom));
    private ServiceScreenGraphics? _services;

    /// <summary>The church and shop menus and the shop screen.</summary>
    public sealed record ServiceScreenGraphics(BattlefieldMenuGraphics ChurchMenu, BattlefieldMenuGraphics ShopMenu, ShopScreenGraphics Shop);

    /// <summary>The dialogue portraits by sprite.</summary>
    public SpriteDialogueTable DialoguePortraits =>
        _dialoguePortraits ??= SpriteDialogueImporter.Import(_rom);
    private SpriteDialogueTable? _dialoguePortraits;

    public BattleExitData BattleExits =>
        _exits ??= BattleExitDataImporter.Import(_rom);
    private BattleExitData? _exits;

    /// <summary>The shop tables, with tester shops when the host runs tester apples.</summary>
    public ServiceTables ServiceTables =>
        _serviceTables ??= Options.HostOptions.State.TesterApples
            ? TesterApples.Shops(ServiceTablesImporter.Import(_rom, BattleData.Classes), SF2.Core.Game.Marathon.MarathonSchedule.Vanilla)
            : ServiceTablesImporter.Import(_rom, BattleData.Classes);
    private ServiceTables? _serviceTables;

    /// <summary>The class names, in class table order.</summary>
    public IReadOnlyList<string> ClassNames { get; }

    /// <summary>The storm palette.</summary>
    public Palette StormPalette =>
        _stormPalette ??= StormPaletteImporter.Import(_rom);
    private Palette? _stormPalette;

    private const int Accelerate = 3;
    private const int Decelerate = 12;

    /// <summary>The sprite palette.</summary>
    public Palette SpritePalette { get; }

    /// <summary>The combatants' map sprites.</summary>
    public CombatantMapSprites CombatantSprites { get; }

    /// <summary>The battle interface graphics.</summary>
    public BattleUiGraphics Ui { get; }

    /// <summary>The fade table.</summary>
    public FadeTable Fade { get; }

    /// <summary>The music areas of the battle map.</summary>
    public ImmutableArray<MapMusicArea> MapAreas { get; }

    /// <summary>The battle the content was loaded for.</summary>
    public int Battle { get; }

    /// <summary>The combatant screens' graphics.</summary>
    public MemberScreenGraphics MemberLayouts { get; }

    /// <summary>A character's portrait.</summary>
    public PortraitGraphics Portrait(int index)
    {
        if (!_portraits.TryGetValue(index, out PortraitGraphics? portrait))
        {
            _portraits[index] = portrait = PortraitImporter.Import(_rom, index);
        }
        return portrait;
    }
    private readonly Dictionary<int, PortraitGraphics> _portraits = [];

    /// <summary>The title screen's graphics.</summary>
    public TitleScreenGraphics Title =>
        _title ??= TitleScreenImporter.Import(_rom);
    private TitleScreenGraphics? _title;

    /// <summary>The witch screens' graphics.</summary>
    public WitchScreenGraphics Witch =>
        _witch ??= WitchScreenImporter.Import(_rom);
    private WitchScreenGraphics? _witch;

    /// <summary>The Sega logo's graphics.</summary>
    public SegaLogoGraphics SegaLogo =>
        _segaLogo ??= SegaLogoImporter.Import(_rom);
    private SegaLogoGraphics? _segaLogo;

    /// <summary>The name-entry screens.</summary>
    public NameScreenGraphics NameScreen =>
        _nameScreen ??= NameScreenImporter.Import(_rom);
    private NameScreenGraphics? _nameScreen;

    /// <summary>The battle map and its palette.</summary>
    public BattleMapGraphics BattleMap { get; }

    /// <summary>One field map's sections, decoded at its load.</summary>
    public MapSections FieldSections(int map) => _fieldSections.TryGetValue(map, out MapSections? sections) ? sections : _fieldSections[map] = MapSectionsImporter.Import(_rom, map);
    private readonly Dictionary<int, MapSections> _fieldSections = [];

    /// <summary>One field map's graphics: tiles, palettes and sections.</summary>
    public MapGraphics FieldMap(int map)
    {
        if (!_fieldMaps.TryGetValue(map, out MapGraphics? graphics))
        {
            _fieldMaps[map] = graphics = MapGraphicsImporter.Import(_rom, map);
        }
        return graphics;
    }
    private readonly Dictionary<int, MapGraphics> _fieldMaps = [];

    /// <summary>The map setups.</summary>
    public MapSetupTables FieldSetups =>
        _fieldSetups ??= SetupTables.Tables;
    private MapSetupTables? _fieldSetups;

    private DecodedMapSetupTables SetupTables =>
        _setupTables ??= Perf.Time("content.setups", () => MapSetupTablesImporter.Import(_rom));
    private DecodedMapSetupTables? _setupTables;

    /// <summary>The field's global tables.</summary>
    public SF2.Core.Data.Maps.MapGlobalData FieldGlobals =>
        _fieldGlobals ??= MapGlobalTablesImporter.Import(_rom);
    private SF2.Core.Data.Maps.MapGlobalData? _fieldGlobals;

    /// <summary>One map's event library: its decoded actscripts and its event programs.</summary>
    public MapEventLibrary FieldEvents(int map)
    {
        // The library is cached here, while the full decode is cached in DecodeFieldEvents, which
        // FieldSceneActscripts and FieldSceneInlineActscript also read.
        if (!_fieldEvents.TryGetValue(map, out MapEventLibrary? events))
        {
            _fieldEvents[map] = events = DecodeFieldEvents(map).Library;
        }
        return events;
    }

    /// <summary>The actscript library of one map's events.</summary>
    public ActscriptLibrary FieldSceneActscripts(int map) =>
        DecodeFieldEvents(map).Actscripts.Library;

    /// <summary>The actscript an inline position refers to under <paramref name="map"/>'s events.</summary>
    public ActPointer? FieldSceneInlineActscript(int map, IReadOnlyList<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return InlineAt(DecodeFieldEvents(map).Actscripts, bytes);
    }

    private DecodedMapEvents DecodeFieldEvents(int map)
    {
        if (!_fieldEventDecodes.TryGetValue(map, out DecodedMapEvents? decode))
        {
            _fieldEventDecodes[map] = decode = Perf.Time($"content.fieldevents map{map}",
                () => MapEventsImporter.Decode(_rom, SetupTables, [map]));
        }
        return decode;
    }
    private readonly Dictionary<int, MapEventLibrary> _fieldEvents = [];
    private readonly Dictionary<int, DecodedMapEvents> _fieldEventDecodes = [];

    /// <summary>The copy-block sources of the wanted maps' setups and the scripts they run: for each
    /// map, the rectangles (sourceX, sourceY, width, height) a script pastes over that map. The
    /// analysis is static, over the wanted maps only.</summary>
    public IReadOnlyDictionary<int, List<(int X, int Y, int Width, int Height)>> FieldScriptBlockCopySources(IReadOnlyCollection<int> maps)
    {
        // The key is built from the sorted ids, so the same maps in any order share a cache entry.
        // A repeated id makes a different key but yields the same result.
        string key = string.Join(",", maps.Order());
        if (_blockCopySources.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var wanted = maps.ToHashSet();
        var setups = SetupTables;
        var handlers = new HashSet<int>();
        foreach (var group in setups.Tables.Maps.Where(group => wanted.Contains(group.Map)))
        {
            var setup = new List<MapSetup> { group.Default };
            setup.AddRange(group.Variants.Select(variant => variant.Setup));
            foreach (var variant in setup)
            {
                foreach (int handler in ReferencedHandlers(variant))
                {
                    handlers.Add(handler);
                }
            }
        }
        var labelAt = new Dictionary<uint, ScriptLabel>();
        // Only the handler addresses the wanted maps reference are kept, so only those handler
        // programs are imported.
        var handlerSetups = new DecodedMapSetupTables(setups.Tables, setups.Rows,
            setups.HandlerAddresses.Where(pair => handlers.Contains(pair.Key)).ToDictionary(),
            setups.ActscriptAddresses, setups.WalkPathAddresses);
        // Each distinct address the handlers run gets one label, numbered 0, 1, 2 and so on in
        // first-seen order via labelAt.Count. A repeated address reuses its label.
        var programs = MapSetupHandlerPrograms.Import(_rom, handlerSetups, address =>
        {
            if (!labelAt.TryGetValue(address, out var label))
            {
                labelAt[address] = label = new(labelAt.Count);
            }
            return label;
        }).Programs;
        // Starts are ordered by label id so that the name mapScriptN lines up with label N when
        // entries are looked up below.
        var starts = labelAt
            .OrderBy(pair => pair.Value.Id)
            .Select(pair => (Name: $"mapScript{pair.Value.Id}", Address: pair.Key))
            .ToList();
        var scripts = new ScriptDecoder(_rom).Decode(starts).Set;
        var entryAt = starts.ToDictionary(start => labelAt[start.Address], start => scripts.Entries[start.Name]);
        // Every wanted map gets a list, which stays empty when the map has no setup group or no
        // copies.
        var copies = wanted.ToDictionary(map => map, _ => new List<(int X, int Y, int Width, int Height)>());
        foreach (var group in setups.Tables.Maps.Where(group => wanted.Contains(group.Map)))
        {
            var setup = new List<MapSetup> { group.Default };
            setup.AddRange(group.Variants.Select(variant => variant.Setup));
            foreach (var variant in setup)
            {
                foreach (int handler in ReferencedHandlers(variant))
                {
                    foreach (var line in programs.Program(new(handler)).Lines)
                    {
                        if (line.Instruction is MapEventRunScript run)
                        {
                            // Rectangles are not deduplicated. A handler referenced twice, or a
                            // script reached from two handlers, adds the same rectangle again.
                            foreach (var (segment, position) in scripts.Reachable(entryAt[run.Script]))
                            {
                                var command = scripts.Segments[segment].Lines[position].Command;
                                if (command is SetBlocks blocks)
                                {
                                    copies[group.Map].Add((blocks.SourceX, blocks.SourceY, blocks.Width, blocks.Height));
                                }
                                else if (command is SetBlocksVar blocksVar)
                                {
                                    copies[group.Map].Add((blocksVar.SourceX, blocksVar.SourceY, blocksVar.Width, blocksVar.Height));
                                }
                            }
                        }
                    }
                }
            }
        }
        // The cached dictionary and its lists are the very ones returned, shared by every later
        // call with the same key.
        _blockCopySources[key] = copies;
        return copies;
    }
    private readonly Dictionary<string, IReadOnlyDictionary<int, List<(int X, int Y, int Width, int Height)>>> _blockCopySources = [];

    /// <summary>Every handler a setup references: its init function, the entity events' entries and
    /// default, the zones' and the items', and the area descriptions that run a handler.</summary>
    internal static IEnumerable<int> ReferencedHandlers(MapSetup setup)
    {
        // The init function is always yielded, and each table's default is yielded whenever that
        // table is present. Ids may repeat, so callers that need a set must build one.
        yield return setup.InitFunction.Id;
        if (setup.EntityEvents is { } entities)
        {
            foreach (var entry in entities.Entries)
            {
                yield return entry.Handler.Id;
            }
            yield return entities.Default.Handler.Id;
        }
        if (setup.ZoneEvents is { } zones)
        {
            foreach (var entry in zones.Entries)
            {
                yield return entry.Handler.Id;
            }
            yield return zones.Default.Id;
        }
        if (setup.ItemEvents is { } items)
        {
            foreach (var entry in items.Entries)
            {
                yield return entry.Handler.Id;
            }
            yield return items.Default.Id;
        }
        if (setup.AreaDescriptions is { } descriptions)
        {
            foreach (var description in descriptions.Entries)
            {
                if (description.Action is RunsAreaDescriptionHandler handler)
                {
                    yield return handler.Handler.Id;
                }
            }
        }
    }

    /// <summary>The map graphics and declared scripts the field renderer and actscripts read.</summary>
    public FieldMapData FieldMapData => _fieldMapData ??= Perf.Time("content.fieldmaps",
        () => new FieldMapData(FieldSections, FieldLayout, FieldSetups, FieldGlobals, CombatantSprites, actscript =>
        {
            // This throws for an actscript id that the map setups do not name.
            if (!FieldSetupActscripts.TryGetValue(actscript.Id, out uint address))
            {
                throw new InvalidOperationException($"the map setups name no actscript {actscript.Id}");
            }
            return address;
        }));
    private FieldMapData? _fieldMapData;

    /// <summary>Each map setup's actscript, by address.</summary>
    private IReadOnlyDictionary<int, uint> FieldSetupActscripts => _fieldSetupActscripts ??= SetupTables.ActscriptAddresses;
    private IReadOnlyDictionary<int, uint>? _fieldSetupActscripts;

    /// <summary>The followers' actscripts.</summary>
    private FollowerActscripts FollowerScripts =>
        _followerActscripts ??= Perf.Time("content.followers", () => FollowerActscripts.Import(_rom));
    private FollowerActscripts? _followerActscripts;

    /// <summary>The followers' actscript library.</summary>
    public ActscriptLibrary FieldActscripts =>
        _fieldActscripts ??= Perf.Time("content.actscripts", DecodeFieldActscripts);
    private ActscriptLibrary? _fieldActscripts;
    private Dictionary<uint, int>? _followerLines;

    /// <summary>Where a follower's actscript starts in <see cref="FieldActscripts"/>.</summary>
    public ActscriptPosition FollowerScript(bool overworld, int follower)
    {
        uint address = FollowerScripts.Address(overworld, follower);
        // Reading FieldActscripts runs DecodeFieldActscripts on first use, and that decode is what
        // fills _followerLines. Without this line the lookup below would meet a null dictionary.
        _ = FieldActscripts;
        if (!_followerLines!.TryGetValue(address, out int line))
        {
            throw new InvalidDataException($"the follower script at 0x{address:X} was not decoded");
        }
        return new(ActscriptProgramKind.GameData, line);
    }

    private ActscriptLibrary DecodeFieldActscripts()
    {
        var followers = FollowerScripts;
        var decode = new ActscriptDecoder(_rom).Decode(followers.Roots);
        // This is filled during the decode. If a root throws below, _fieldActscripts stays unset
        // and the next read decodes again.
        _followerLines = [];
        foreach (uint root in followers.Roots)
        {
            int line = decode.LineAt(root);
            if (line < 0)
            {
                throw new InvalidDataException($"the follower script at 0x{root:X} was not decoded");
            }
            _followerLines[root] = line;
        }
        return decode.Library;
    }

    /// <summary>A field map's layout with one flag state, its cells decoded.</summary>
    public MapCellInfo[] FieldLayout(int map, Func<int, bool> isFlagSet) =>
        FieldMap(map).ResolveLayout(isFlagSet).Cells.ToArray().Select(cell => MapCellInfoReader.Read(cell.Word)).ToArray();

    /// <summary>The battle's session data, with tester changes when the host runs tester apples.</summary>
    public BattleSessionData SessionData() => _sessionData ??= Perf.Time("content.battlesession",
        () => Options.HostOptions.State.TesterApples ? TesterApples.Session(BattleSessionDataImporter.Import(_rom)) : BattleSessionDataImporter.Import(_rom));
    private BattleSessionData? _sessionData;

    /// <summary>The battle's cutscenes and hooks.</summary>
    public BattleScriptsData BattleScripts =>
        _battleScripts ??= Perf.Time("content.battlescripts",
            () => BattleScriptsImporter.Import(_rom, FieldMapData, SessionData().Battle, FieldSetupActscripts.Values).Scripts);
    private BattleScriptsData? _battleScripts;

    /// <summary>Where each map entity of a field map starts: the motion its actscript sets up, its
    /// walk path or its random walk.</summary>
    public IReadOnlyDictionary<int, EntityStart> FieldEntityStarts(GameState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        int map = state.Saved.Map;
        var flags = state.Saved.SetFlags.ToHashSet();
        var setup = FieldSetups.Current(map, flags.Contains);
        // The key is the map and the hash of the chosen setup's entity list, not the flags. Flag
        // states that choose setups whose entity lists hash equal share one entry, and a map with
        // no current setup keys on 0.
        var key = (map, setup?.Entities.GetHashCode() ?? 0);
        if (_entityStarts.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var starts = new Dictionary<int, EntityStart>();
        var copy = GameStateCopy.Clone(state);
        // Entity 0's position and facing are read just below, so the copy must have a field state.
        copy.Field ??= new();
        // The starts are read from a copy of the state.
        MapEntities.InitializeMapEntities(copy, setup, FieldGlobals, CombatantSprites,
            copy.Field.Entities[0].X, copy.Field.Entities[0].Y, copy.Field.Entities[0].Facing,
            (slot, entity) =>
            {
                // Behaviors other than these three give the slot no entry.
                switch (entity.Behavior)
                {
                    case RunsActscript waits:
                        // The indexer throws for an actscript id the setups do not name. An
                        // address that was not decoded only leaves the slot without a start.
                        var actscript = FieldSetupActscripts[waits.Actscript.Id];
                        if (FieldActscriptAt(actscript) is not { } script)
                        {
                            break;
                        }
                        starts[slot] = Interpret(script);
                        break;
                    case WalksPath path:
                        // With no actscript, paths and random walks get zero speeds, acceleration
                        // factors of 1 and motion flags of 15. That is 0x01|0x02|0x04|0x08:
                        // acceleration and deceleration on for both axes, by the bit layout
                        // Interpret uses.
                        starts[slot] = new(null, path.Path, null, 0, 0, 1, 1, 15, false);
                        break;
                    case RandomWalk walk:
                        starts[slot] = new(null, null, walk, 0, 0, 1, 1, 15, false);
                        break;
                }
            }, null);
        return _entityStarts[key] = starts;
    }
    private readonly Dictionary<(int, int), IReadOnlyDictionary<int, EntityStart>> _entityStarts = [];

    /// <summary>The starts the actscripts declare on the spawned entities, cached by map, setup,
    /// script kind, entry, flags, sprites and allies.</summary>
    public IReadOnlyDictionary<int, ActorStart> FieldDeclaredStarts(GameState state, ScriptEntry? entry = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        int map = state.Saved.Map;
        var flags = state.Saved.SetFlags.ToHashSet();
        var setup = FieldSetups.Current(map, flags.Contains);
        var field = state.Field;
        // Set flags are sorted so their order does not matter. Absent entities show as "-", and a
        // state with no field contributes empty parts.
        string key = string.Join(',',
            map,
            setup?.Entities.GetHashCode() ?? 0,
            field?.Entities[0].Script.Kind,
            entry,
            string.Join('.', state.Saved.SetFlags.Order()),
            field == null ? "" : string.Join('.', field.Entities.Select(e => e.Present ? e.Sprite.ToString(CultureInfo.InvariantCulture) : "-")),
            field == null ? "" : string.Join('.', field.Roles.Allies));
        if (_declaredStarts.TryGetValue(key, out var cached))
        {
            return cached;
        }
        return _declaredStarts[key] = FieldActors.DeclaredStarts(state, FieldMapData,
            FieldActscriptAt, FieldActscriptLibrary, FieldFollowerScripts, entry);
    }
    private readonly Dictionary<string, IReadOnlyDictionary<int, ActorStart>> _declaredStarts = [];

    /// <summary>The followers' scripts, on the field and on the overworld.</summary>
    public FollowerScripts FieldFollowerScripts => new(FollowerScripts.Followers, FollowerScripts.OverworldFollowers);

    /// <summary>The motion an actscript's opening commands set up: speeds, acceleration factors, the
    /// acceleration and deceleration flags and whether the animation stops. Reading ends at the first
    /// other command or at the end of the flow.</summary>
    private static EntityStart Interpret(ActPointer start)
    {
        // Sets or clears one bit. For example, Bit(0x0C, 0x01, true) is 0x0D and Bit(0x0D, 0x04,
        // false) is 0x09.
        int Bit(int value, int bit, bool on) => on ? value | bit : value & ~bit;
        // These are the defaults when the script sets nothing: speed 32 on both axes, no
        // acceleration factors, all motion flags off and the animation running.
        int speedX = 32, speedY = 32;
        int accelX = 0, accelY = 0;
        int motionFlags = 0;
        bool animationStopped = false;
        var program = start.Program;
        for (int position = start.Line; position < program.Lines.Count; position++)
        {
            var command = program.Lines[position].Command;
            switch (command)
            {
                case ActSetSpeed speed:
                    int sx = speed.X;
                    speedY = speed.Y;
                    speedX = sx;
                    break;
                case ActSetAccelerationFactors factors:
                    int af = factors.X;
                    accelY = factors.Y;
                    accelX = af;
                    break;
                case ActActivateAcceleration on:
                    motionFlags = Bit(motionFlags, 0x01, on.X != 0);
                    motionFlags = Bit(motionFlags, 0x02, on.Y != 0);
                    break;
                case ActActivateDeceleration off:
                    motionFlags = Bit(motionFlags, 0x04, off.X != 0);
                    motionFlags = Bit(motionFlags, 0x08, off.Y != 0);
                    break;
                case ActSetMotion on:
                    // Only a value of 0 stops the animation; any other value clears the stop, so a
                    // later command overrides an earlier one.
                    animationStopped = on.Value == 0;
                    break;
                // These commands are stepped over; they do not change the motion read here.
                case ActSetSpriteSize:
                case ActUpdateSprite:
                case ActSetAutoFacing:
                case ActSetObstructable:
                case ActSetMapCollidable:
                case ActSetEntityCollidable:
                case ActSetOrientation:
                case ActSetImmersed:
                case ActSetFacing:
                    break;
                // The first command outside the handled set ends reading without being applied,
                // and what has been gathered so far is the start.
                default:
                    return new(start, null, null, speedX, speedY, accelX, accelY, motionFlags, animationStopped);
            }
            // A flow-ending command still counts, since it was applied above before reading stops.
            if (command.EndsFlow)
            {
                break;
            }
        }
        return new(start, null, null, speedX, speedY, accelX, accelY, motionFlags, animationStopped);
    }

    /// <summary>One map entity's start state.</summary>
    public sealed record EntityStart(ActPointer? Actscript, WalkPathRef? Path, RandomWalk? RandomWalk,
        int SpeedX, int SpeedY, int AccelX, int AccelY, int MotionFlags, bool AnimationStopped);

    /// <summary>The field's rules: the maps, the battle, the menus, the event environment and the
    /// command scripts' world.</summary>
    public FieldData FieldData =>
        _fieldData ??= Perf.Time("content.fielddata", BuildFieldData);
    private FieldData? _fieldData;

    /// <summary>The session: the battle's rules, the field's data and the cutscene tables.</summary>
    public GameSessionData GameSessionData(bool autoBattle = false) => Perf.Time("content.sessiondata", () =>
    {
        var battle = SessionData();
        var field = FieldData;
        var scripts = BattleScripts;
        var battleOptions = new BattleSessionOptions(
            EnemyPolicy.RefuseUntilAiPorted,
            AiPolicy(), new RomLevelUp(BattleData), autoBattle, false, EnemyNames);
        return new GameSessionData(battle, field, scripts, battleOptions, VisitAt);
    });

    /// <summary>The setup a FieldActors is built from on a map load.</summary>
    public FieldActorsSetup VisitSetup(int map, Func<int, bool> isFlagSet,
        Func<int, MapCellInfo> mapCell, Func<(int First, int Second)> raisedLayerStart,
        Action<int> soundCommand, bool releaseStandOffs) =>
        new(FieldSceneActscripts(map), isFlagSet, mapCell, map, raisedLayerStart, null,
            [FieldEntityActscripts], bytes => FieldSceneInlineActscript(map, bytes),
            soundCommand, ReleaseStandOffs: releaseStandOffs, EntityLibrary: FieldEntityActscripts);

    /// <summary>The actors of a map load: the map's setup against the state's set flags, map cells
    /// and raised layer, with the declared walkers.</summary>
    private FieldActors VisitAt(GameState state, MapEntitiesDeclared entry)
    {
        // The map-cell lookup dereferences state.Field, so the state must have a field whenever
        // FieldActors reads a cell. Without an area, the raised layer starts at (0, 0).
        var setup = VisitSetup(state.Saved.Map, flag => state.Saved.SetFlags.Contains(flag),
            index => state.Field!.Layout[index], () => state.Field?.Area is { } area ? area.RaisedLayerStart() : (0, 0), null, true);
        return Perf.Time("field.actors.load", () => FieldActors.FromMapLoad(
            setup with { DeclaredStarts = DeclaredWalkers(state, entry) }, entry));
    }

    /// <summary>The walkers declared behind a placed slot.</summary>
    public IReadOnlyDictionary<int, ActorStart> DeclaredWalkers(GameState state, MapEntitiesDeclared entry) =>
        FieldActors.DeclaredWalkers(state, FieldMapData, FieldEntityActscripts, entry);

    /// <summary>The field's world: the map data, the battle, the menus, the event environment and the
    /// command scripts' world.</summary>
    private FieldData BuildFieldData()
    {
        var maps = FieldMapData;
        var battle = SessionData();
        // The environment is built per state from that map's cached event library, with Maps
        // replaced by the shared field map data.
        Func<GameState, MapEventEnvironment> environment = state => FieldEvents(state.Saved.Map).Environment(state, BattleData, ServiceTables,
            ally => AllyMapSpriteOf(state, ally),
            FieldFollowerScripts, FieldActscriptAt) with { Maps = maps };
        return new(maps, battle, state => FieldMenuData(state, environment(state)), environment, state => new FieldScriptWorld(state, FieldActscriptLibrary, null,
            ally => AllyMapSpriteOf(state, ally), BattleData, maps,
            FieldActscriptAt, FieldFollowerScripts), FieldFollowerScripts);
    }

    /// <summary>The field menu's data on the state's map: the battle tables, the shops, the battle exits,
    /// the map's chests and other items, and its setup's area descriptions.</summary>
    private FieldMenuData FieldMenuData(GameState state, MapEventEnvironment events) =>
        new(BattleData, ServiceTables, BattleExits, FieldMap(state.Saved.Map).ChestBlocks,
            FieldSections(state.Saved.Map).OtherItems, events.Setup.AreaDescriptions, events);

    /// <summary>An ally's map sprite, decided by its class.</summary>
    private int AllyMapSpriteOf(GameState state, int ally)
    {
        // A combatant with no class gives no sprite to pick, so this throws rather than choosing
        // one.
        if (state.Saved.Combatants[ally].Class is not { } allyClass)
        {
            throw new NotSupportedException($"the map script asks for ally {ally}'s map sprite, and the combatant has no class (getallymapsprite.asm:41)");
        }
        return CombatantSprites.ForAllyInBattle(ally, allyClass,
            flag => state.Saved.SetFlags.Contains(flag));
    }

    /// <summary>A command-scripts world for one state.</summary>
    public FieldScriptWorld NewFieldScriptWorld(GameState state, ActscriptLibrary library) =>
        new(state, library, null, ally => AllyMapSpriteOf(state, ally), BattleData, FieldMapData, FieldActscriptAt,
            FieldFollowerScripts);

    /// <summary>The field entities' actscript library: the setups' actscripts and the followers'.</summary>
    private ActscriptLibrary FieldActscriptLibrary =>
        _fieldActscriptLibrary ??= DecodeFieldEntities().Library;
    private ActscriptLibrary? _fieldActscriptLibrary;

    public ActscriptLibrary FieldEntityActscripts => FieldActscriptLibrary;

    /// <summary>Where a follower's actscript starts in the field entities' actscripts; throws for one
    /// absent from them.</summary>
    public ActscriptPosition FollowerEntityScript(bool overworld, int follower)
    {
        uint address = FollowerScripts.Address(overworld, follower);
        // This looks the address up in the field entities' decode, not in FieldActscripts, so the
        // line belongs to FieldEntityActscripts. A line from FollowerScript belongs to the
        // followers-only library, and the two must not be mixed.
        int line = DecodeFieldEntities().Actscripts.LineAt(address);
        if (line < 0)
        {
            throw new InvalidDataException($"the follower script at 0x{address:X} was not decoded in the field's entity actscripts");
        }
        return new(ActscriptProgramKind.GameData, line);
    }

    /// <summary>The field entities' actscripts by address; null for one not decoded.</summary>
    public Func<uint, ActPointer?> FieldActscriptAt => _fieldActscriptAt ??= address =>
    {
        var decode = DecodeFieldEntities();
        int line = decode.Actscripts.LineAt(address);
        return line < 0 ? null : new ActPointer(decode.Library.Program, line);
    };
    private Func<uint, ActPointer?>? _fieldActscriptAt;

    private (ActscriptLibrary Library, DecodedActscripts Actscripts) DecodeFieldEntities() => _fieldEntityScripts ??= Decode();
    private (ActscriptLibrary Library, DecodedActscripts Actscripts)? _fieldEntityScripts;

    private (ActscriptLibrary, DecodedActscripts) Decode()
    {
        // The command-script set is empty and only the setups' walk path addresses are supplied,
        // so the decode starts from the declared roots alone.
        var scripts = new DecodedScripts(
            new ScriptSet(Array.Empty<ScriptSegment>(), Array.Empty<EntityList>(), new Dictionary<string, ScriptLabel>()),
            new Dictionary<int, uint>(), new Dictionary<int, uint>(), new Dictionary<string, uint>(),
            new Dictionary<int, uint>(), SetupTables.WalkPathAddresses, new Dictionary<int, uint>());
        // The roots are the setups' actscripts followed by the followers' roots.
        var declared = new List<uint>(FieldSetupActscripts.Values);
        foreach (uint follower in FollowerScripts.Roots)
        {
            declared.Add(follower);
        }
        var decode = new ActscriptDecoder(_rom).Decode(scripts, declared);
        return (decode.Library, decode);
    }

    /// <summary>The AI's order and targeting weights.</summary>
    public AiTurnPolicy AiPolicy() => new(AiTurnDataImporter.Import(_rom));

    /// <summary>The enemies' names for the battle messages.</summary>
    public IReadOnlyList<string> EnemyNames => _enemyNames;

    /// <summary>One script's decoded set, actscript library and address.</summary>
    public (ScriptSet Set, ActscriptLibrary Library, uint Address) Script(string entry)
    {
        // This path decodes anew on every call; Scene is the cached one.
        var scene = DecodeScene(entry);
        return (scene.Set, scene.Library, scene.Address);
    }

    /// <summary>One decoded scene per name or address, cached.</summary>
    public DecodedScene Scene(string entry)
    {
        // Scenes are cached by the string as given, so "0x513E2" and "0x513e2" decode separately.
        ArgumentException.ThrowIfNullOrWhiteSpace(entry);
        return _decodedScenes.TryGetValue(entry, out var scene)
            ? scene : _decodedScenes[entry] = DecodeScene(entry);
    }
    private readonly Dictionary<string, DecodedScene> _decodedScenes = [];

    private DecodedScene DecodeScene(string entry)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entry);
        // A "0x" prefix in either case is parsed as a hex address, and uint.Parse throws for bad
        // digits or a value past 0xFFFFFFFF. Anything else is looked up by name in the cutscene
        // tables.
        uint address = entry.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.Parse(entry[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : BattleCutsceneTables.Entries(_rom).FirstOrDefault(e => e.Label == entry).Address;
        // Address 0 is taken as no script, so a literal "0x0" is refused as well.
        if (address == 0)
        {
            throw new ArgumentException(
                $"--field-script {entry}: no script is named that (the tables' names are 'Table/battle', e.g. BeforeBattle/1, or a ROM address like 0x513E2)");
        }
        var set = new ScriptDecoder(_rom).Decode([("script", address)]);
        var actscripts = new ActscriptDecoder(_rom).Decode(set, null);
        return new(set.Set, actscripts.Library, address, bytes => InlineAt(actscripts, bytes),
            set.UnknownNativeAddresses, actscripts.LineAt);
    }

    /// <summary>A decoded scene: its script set, actscript library, address and inline lookups.</summary>
    public sealed record DecodedScene(ScriptSet Set, ActscriptLibrary Library, uint Address,
        Func<IReadOnlyList<byte>, ActPointer?> Inline, IReadOnlyDictionary<int, uint>? UnknownNativeAddresses = null,
        Func<uint, int>? LineAt = null)
    {
        /// <summary>The inline lookup carried over into another library: the same inline start there.</summary>
        public Func<IReadOnlyList<byte>, ActPointer?> InlineIn(ActscriptLibrary library) => bytes =>
        {
            if (Inline(bytes) is not { } pointer)
            {
                return null;
            }
            // The pointer is carried over by its inline key. The key whose label sits at the
            // pointer's line here is looked up in the other library, and the result is null when
            // that library lacks the key.
            foreach (var (key, label) in Library.InlineStarts)
            {
                if (pointer.Program.Position(label) == pointer.Line && library.InlineStarts.TryGetValue(key, out var target))
                {
                    return new ActPointer(library.Program, library.Program.Position(target));
                }
            }
            return null;
        };
    }

    /// <summary>The actscript an inline position refers to, found by matching its bytes.</summary>
    private ActPointer? InlineAt(DecodedActscripts decode, IReadOnlyList<byte> bytes)
    {
        // Inline scripts are matched by length first, then byte for byte. When two hold the same
        // bytes, the first in enumeration order wins.
        foreach (var ((battle, entity), address) in decode.InlineAddresses)
        {
            if (decode.InlineEnds[(battle, entity)] - address != bytes.Count)
            {
                continue;
            }
            var span = _rom.Slice(address, bytes.Count);
            bool match = true;
            for (int i = 0; i < bytes.Count && match; i++)
            {
                match = span[i] == bytes[i];
            }
            if (match)
            {
                var program = decode.Library.Program;
                return new(program, program.Position(decode.Library.InlineStart(battle, entity)));
            }
        }
        return null;
    }

    /// <summary>An enemy's name, or a stand-in for an unknown type.</summary>
    public string EnemyName(int type) => type >= 0 && type < _enemyNames.Count ? _enemyNames[type] : $"ENEMY {type}";

    /// <summary>The icon graphics, built on the interface's base tiles.</summary>
    public IconGraphics Icons =>
        _icons ??= IconImporter.Import(_rom, Ui.BaseTiles);
    private IconGraphics? _icons;

    /// <summary>The member screens' selection overlay.</summary>
    public BattleSelectionGraphics Selection =>
        _selection ??= BattleSelectionImporter.Import(_rom);
    private BattleSelectionGraphics? _selection;

    /// <summary>A special sprite, by index.</summary>
    public SpecialSprite GetSpecialSprite(int index)
    {
        if (!_specials.TryGetValue(index, out var sprite))
        {
            _specials[index] = sprite = SpecialSpriteImporter.Import(_rom, index);
        }
        return sprite;
    }
    private readonly Dictionary<int, SpecialSprite> _specials = [];

    /// <summary>The neutral battle entities.</summary>
    public NeutralBattleEntityTable NeutralEntities =>
        _neutralEntities ??= NeutralBattleEntityImporter.Import(_rom);
    private NeutralBattleEntityTable? _neutralEntities;

    /// <summary>One map sprite's sheet and palette, by table index. Indexes 0-236 are sprites; the
    /// rest are special or unused slots.</summary>
    public MapSprite GetMapSprite(int index)
    {
        if (!_sprites.TryGetValue(index, out var sprite))
        {
            // The range is checked only on a cache miss, and a throw is not cached. Negative
            // indexes reach the importer.
            if (index > 236)
            {
                throw new NotSupportedException($"Map sprite {index} is a special sprite or unused slot; special sprites are not imported.");
            }
            sprite = MapSpriteImporter.Import(_rom, index);
            _sprites[index] = sprite;
        }
        return sprite;
    }
    private readonly Dictionary<int, MapSprite> _sprites = [];

    /// <summary>The battlefield's settings overlay.</summary>
    public BattlefieldSettingsGraphics Settings =>
        _settingsScreen ??= BattlefieldScreensImporter.ImportSettings(_rom);
    private BattlefieldSettingsGraphics? _settingsScreen;

    /// <summary>The yes/no prompt's graphics.</summary>
    public YesNoPromptGraphics YesNo =>
        _yesNo ??= BattlefieldScreensImporter.ImportYesNo(_rom);
    private YesNoPromptGraphics? _yesNo;

    /// <summary>The battlescene tables.</summary>
    public BattlesceneTables SceneTables =>
        _sceneTables ??= BattlesceneImporter.ImportTables(_rom);
    private BattlesceneTables? _sceneTables;

    /// <summary>The background switch's enemy entries.</summary>
    public ImmutableArray<int> BackgroundEnemySwitch =>
        _backgroundSwitch.IsDefault ? _backgroundSwitch = BattlesceneImporter.ImportBackgroundEnemySwitch(_rom) : _backgroundSwitch;
    private ImmutableArray<int> _backgroundSwitch;

    /// <summary>The battlescene animations.</summary>
    public BattlesceneAnimations SceneAnimations =>
        _sceneAnimations ??= BattlesceneImporter.ImportAnimations(_rom);
    private BattlesceneAnimations? _sceneAnimations;

    /// <summary>The spell tilesets.</summary>
    public ImmutableArray<SpellTileset> SpellTilesets =>
        _spellTilesets.IsDefault ? _spellTilesets = SpellGraphicsImporter.ImportTilesets(_rom) : _spellTilesets;
    private ImmutableArray<SpellTileset> _spellTilesets;

    /// <summary>The spell tables.</summary>
    public SF2.Core.Data.Graphics.SpellTables SpellTables =>
        _spellTables ??= SpellGraphicsImporter.ImportTables(_rom);
    private SF2.Core.Data.Graphics.SpellTables? _spellTables;

    /// <summary>The invocation sprites.</summary>
    public ImmutableArray<InvocationSprite> Invocations =>
        _invocations.IsDefault ? _invocations = InvocationSpriteImporter.Import(_rom) : _invocations;
    private ImmutableArray<InvocationSprite> _invocations;

    /// <summary>The invocation layout.</summary>
    public InvocationLayout InvocationLayout =>
        _invocationLayout ?? (_invocationLayout = InvocationSpriteImporter.ImportLayout(_rom));
    private InvocationLayout? _invocationLayout;

    /// <summary>The invocation's mirrored layout.</summary>
    public InvocationLayout InvocationMirrorLayout =>
        _invocationMirrorLayout ?? (_invocationMirrorLayout = InvocationSpriteImporter.ImportMirrorLayout(_rom));
    private InvocationLayout? _invocationMirrorLayout;

    /// <summary>The battlescene layouts.</summary>
    public BattlesceneLayouts SceneLayouts =>
        _sceneLayouts ??= BattlesceneImporter.ImportLayouts(_rom);
    private BattlesceneLayouts? _sceneLayouts;

    /// <summary>The battle text.</summary>
    public TextData Text =>
        _text ??= TextImporter.Import(_rom).Data;
    private TextData? _text;

    /// <summary>One battlescene's graphics: backgrounds, weapon, both sides and the layouts.</summary>
    public BattlesceneGraphics SceneGraphics(BattlesceneChoice c) =>
        _scenes.TryGetValue(c, out BattlesceneGraphics? s) ? s : _scenes[c] = new(
            BattlesceneImporter.ImportBackground(_rom, c.Background),
            c.Ground is { } g ? BattlesceneImporter.ImportGround(_rom, g) : null,
            c.Ally is not null ? BattlesceneImporter.ImportAllySprite(_rom, c.AllySprite) : null,
            c.AllyPalette,
            c.WeaponSprite is { } w ? (BattlesceneImporter.ImportWeapon(_rom, w),
                BattlesceneImporter.ImportWeaponPalette(_rom, c.WeaponPalette),
                BattlesceneImporter.ImportWeaponIdlePose(_rom, c.AllySprite)) : null,
            c.Enemy is not null ? BattlesceneImporter.ImportEnemySprite(_rom, c.EnemySprite) : null,
            c.EnemyPalette,
            SceneLayouts)
            { AllyStatic = c.AllyStatic, EnemyStatic = c.EnemyStatic };
    private readonly Dictionary<BattlesceneChoice, BattlesceneGraphics> _scenes = [];
}
