using System.Collections.Concurrent;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Script;
using SF2.Import.Graphics;
using SF2.Import.Script;

namespace SF2.Import.Game;

/// <summary>Decodes only the scripts and pools reachable from the two battle-scene tables and serves them as a battle script library.</summary>
public sealed class BattleScriptsImporter
{
    public const string EntryName = "script";
    public const string BeforePrefix = "BeforeBattle/";
    public const string AfterPrefix = "AfterBattle/";

    private readonly RomImage _rom;
    private readonly BattleData? _items;
    private readonly CombatantMapSprites _sprites;
    private readonly IReadOnlyDictionary<int, uint> _before;
    private readonly IReadOnlyDictionary<int, uint> _after;
    private readonly uint[] _actscriptRoots;
    private readonly ConcurrentDictionary<uint, Decoded> _decoded = new();

    private BattleScriptsImporter(RomImage rom, FieldMapData maps, BattleData? items, CombatantMapSprites sprites,
        IReadOnlyDictionary<int, uint> before, IReadOnlyDictionary<int, uint> after, IEnumerable<uint>? actscriptRoots)
    {
        _rom = rom;
        Maps = maps;
        _items = items;
        _sprites = sprites;
        _before = before;
        _after = after;
        // Null roots mean none, and duplicates are dropped so each root reaches the actscript
        // decoder once.
        _actscriptRoots = actscriptRoots is null ? [] : actscriptRoots.Distinct().ToArray();
    }

    /// <summary>The field maps handed on to the scripts data.</summary>
    public FieldMapData Maps { get; }

    /// <summary>The scripts data the battle executor reads through.</summary>
    public BattleScriptsData Scripts => new(Before, After, Maps, _items,
        (state, ally) => AllyMapSprite(state, ally));

    /// <summary>A freshly started cutscene for the battle, or null if the battle has no cutscene.</summary>
    public BattleCutscene? Before(int battle) => Cutscene(_before, battle);

    /// <summary>A freshly started cutscene for the battle, or null if the battle has no cutscene.</summary>
    public BattleCutscene? After(int battle) => Cutscene(_after, battle);

    /// <summary>Decodes the tables' addresses from the ROM, then only what those addresses reach.</summary>
    public static BattleScriptsImporter Import(RomImage rom, FieldMapData maps, BattleData? items = null,
        IEnumerable<uint>? actscriptRoots = null)
    {
        ArgumentNullException.ThrowIfNull(rom);
        ArgumentNullException.ThrowIfNull(maps);
        IReadOnlyList<(string Name, uint Address)> entries = BattleCutsceneTables.Entries(rom);
        return new BattleScriptsImporter(rom, maps, items, CombatantMapSpriteImporter.Import(rom),
            Addresses(entries, BeforePrefix), Addresses(entries, AfterPrefix), actscriptRoots);
    }

    /// <summary>
    /// A name such as "BeforeBattle/12" becomes key 12. int.Parse throws on a suffix that is not a
    /// number, and ToDictionary throws if two entries give the same battle.
    /// </summary>
    private static Dictionary<int, uint> Addresses(IReadOnlyList<(string Name, uint Address)> entries, string prefix) =>
        entries.Where(entry => entry.Name.StartsWith(prefix, StringComparison.Ordinal))
            .ToDictionary(entry => int.Parse(entry.Name[prefix.Length..]), entry => entry.Address);

    private BattleCutscene? Cutscene(IReadOnlyDictionary<int, uint> table, int battle)
    {
        if (!table.TryGetValue(battle, out uint address))
            return null;
        // Only the low 24 bits key the cache, so addresses differing only in the top byte share
        // one decode, and battles pointing at one script decode it once. GetOrAdd may run Decode
        // twice under a race, but only one result is kept.
        Decoded decoded = _decoded.GetOrAdd(address & 0xFFFFFFu, Decode);
        // Each call builds a new cutscene; only the decoded set, library and address lookup are
        // shared between calls.
        return new BattleCutscene(decoded.Set, decoded.Set.Entries[EntryName], decoded.Library, decoded.AtAddress);
    }

    private Decoded Decode(uint address)
    {
        // The script is decoded under EntryName, the key Cutscene looks it up by.
        DecodedScripts set = new ScriptDecoder(_rom).Decode([(EntryName, address)]);
        DecodedActscripts actscripts = new ActscriptDecoder(_rom).Decode(set, _actscriptRoots);
        return new Decoded(set.Set, actscripts.Library, start => actscripts.PointerAt(start));
    }

    // getallymapsprite.asm, reduced to the two inputs this load carries: its class and whether a
    // flag the class's table asks about is set.
    private int AllyMapSprite(GameState state, int ally)
    {
        // Without a class the sprite table cannot be indexed, so this throws rather than guessing.
        if (state.Saved.Combatants[ally].Class is not int @class)
            throw new NotSupportedException($"an ally map sprite is asked for ally {ally}, and the combatant has no class "
                + "(getallymapsprite.asm:41)");
        return _sprites.ForAllyInBattle(ally, @class, flag => state.Saved.SetFlags.Contains(flag));
    }

    private sealed record Decoded(ScriptSet Set, ActscriptLibrary Library, Func<uint, ActPointer?> AtAddress);
}
