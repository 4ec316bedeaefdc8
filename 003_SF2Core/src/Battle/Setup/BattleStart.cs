using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Game;
using SF2.Core.Script;

namespace SF2.Core.Battle.Setup;

/// <summary>
/// The state a battle starts from: a fresh roster per startbattle.asm:27 with
/// the test force placed, or a saved game's state between battles; then the
/// enemies' positions and the neutral battle entities from
/// beforebattlecutscenesdata.asm's BATTLE_*_NEUTRALENTITYCOORDS.
/// </summary>
public static class BattleStart
{
    /// <summary>The starting gold.</summary>
    public const int StartingGold = 60;

    /// <summary>battleloop.asm:44's GameFlags bit, once the battle's first cutscene has played.</summary>
    public const int BattleCutsceneFlag = 399;

    /// <summary>beforebattlecutscenesstart.asm:42: 0x1C2 | battle — an intro that's already played is skipped.</summary>
    public const int IntroCutsceneFlagsStart = 0x1C2;

    /// <summary>The first of the trigger region flags cleared before a battle.</summary>
    public const int RegionFlagsStart = 90;

    /// <summary>The last of the trigger region flags cleared before a battle.</summary>
    public const int RegionFlagsEnd = 105;

    /// <summary>data/gameflags.inc: Astral's follower flag.</summary>
    public const int AstralFollowerFlag = 70;

    /// <summary>combatantentries.asm:72: BATTLE_MAX_COMBATANTS.</summary>
    private const int CombatantSlots = 64;

    /// <summary>The combatant index of the first enemy.</summary>
    private const int EnemiesStart = 128;

    private const int ItemSlots = 4;
    private const int SpellSlots = 4;

    /// <summary>combatantentries.asm:109: BATTLE_MAX_DEALS.</summary>
    private const int DealsSize = 64;

    /// <summary>combatantentries.asm:142's two BATTLE_MAX_COMBAT_AI_TABLE-byte tables.</summary>
    private const int AiTableSize = 48;

    /// <summary>BATTLEGROUND_WIDTH * BATTLEGROUND_HEIGHT.</summary>
    private const int GridCells = 2304;

    /// <summary>combatantentries.asm:170: MAX_MOVE_COST.</summary>
    private const int MoveCostSlots = 16;

    /// <summary>combatantentries.asm:120: the battle scene's six combatant indices.</summary>
    private const int BattlesceneActorSlots = 6;

    /// <summary>The level-up result block (LEVEL_UP_RESULT_SIZE).</summary>
    private const int LevelUpResultSize = 8;

    /// <summary>startbattle.asm:44's FF stuffing: no AI target.</summary>
    private const byte NoAiTarget = 0xFF;

    /// <summary>
    /// startbattle.asm + battleloop.asm:38 from the start data: the test force
    /// placed, the battle's flags set, then the enemies' positions and the
    /// neutral battle entities.
    /// </summary>
    public static BattleState FromRom(BattleSessionData data, int battle, ushort seed, BattleOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Neutral entities may be empty, since a battle can have none, but the setups, coordinates
        // and terrain must hold entries.
        if (data.Setups.IsDefaultOrEmpty || data.MapCoordinates.IsDefaultOrEmpty || data.Terrains.IsDefaultOrEmpty
            || data.NeutralEntities.IsDefault)
        {
            throw new ArgumentException(
                "BattleStart.FromRom needs the battle setups, map coordinates, terrain and neutral entities "
                + "(import them with BattleSessionDataImporter).",
                nameof(data));
        }

        // The battle must index all three tables, not only the setups.
        if (battle < 0 || battle >= data.Setups.Length || battle >= data.MapCoordinates.Length
                       || battle >= data.Terrains.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(battle), battle, $"there are battles 0 to {data.Setups.Length - 1}");
        }

        // Battle, map and area are set first: the enemy and neutral positioning below reads
        // state.Battle and throws without it.
        BattleState state = Fresh(options);
        state.Battle = battle;
        BattleMapCoordinates coordinates = data.MapCoordinates[battle];
        state.Map = coordinates.Map;
        state.Area = new BattleArea(coordinates.X, coordinates.Y, coordinates.Width, coordinates.Height);

        // The force is set up from a zero stream; the seed's stream starts after it.
        state.Rng = new RngState(0, 0);
        BattleTestForce.PrepareStart(state, data.Battle, data.Setups[battle]);
        state.Rng = new RngState(seed, 0);
        // The force is refreshed after the test force is placed and the seed's stream begins.
        ForceMembership.UpdateForce(state);
        GameFlags.Set(state, BattleCutsceneFlag);

        // beforebattlecutscenesstart.asm:42: 0x1C2 | battle, battle 0's included.
        GameFlags.Set(state, IntroCutsceneFlagsStart + battle);
        // Set for every battle built from the start data.
        GameFlags.Set(state, AstralFollowerFlag);
        state.Gold = StartingGold;
        // Sixty-four zeroed deal entries.
        state.DealsItems = new byte[DealsSize];
        state.CaravanItems = [];

        // No enemy item drops are flagged.
        state.EnemyItemDropFlags = [];
        EnemyStart.InitializeAllEnemiesBattlePositions(
            state,
            data.Spawns ?? throw new ArgumentException(
                "BattleStart.FromRom needs the enemy definitions (part B of the battle data).",
                nameof(data)));

        // The AI's last-target table starts as 0xFF everywhere and its memory as zeros.
        state.Ai = new AiMemory(Enumerable.Repeat(NoAiTarget, AiTableSize).ToArray(), new byte[AiTableSize], 0);
        EnemyStart.PositionNeutralBattleEntities(state, data.NeutralEntities);

        // The battle's terrain.
        state.Scratch.Terrain = [.. data.Terrains[battle].Cells];
        return state;
    }

    /// <summary>
    /// FromRom's game-driven branch. It works on a copy of the game, so the
    /// caller's isn't moved. The before-battle cutscene plays unless skipped or
    /// its intro flag is already set, its script events going to
    /// <paramref name="scriptEvents"/>; the battle's start cutscene runs last
    /// unless deferred.
    /// </summary>
    public static GameState FromGame(
        GameState game,
        int battle,
        BattleSessionData data,
        BattleScriptsData? scripts = null,
        bool skipBeforeBattleScript = false,
        ICollection<ScriptEvent>? scriptEvents = null,
        bool deferBattleStartCutscene = false)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(data);
        if (data.Setups.IsDefaultOrEmpty || data.MapCoordinates.IsDefaultOrEmpty || data.Terrains.IsDefaultOrEmpty
            || data.NeutralEntities.IsDefault)
        {
            throw new ArgumentException(
                "BattleStart.FromGame needs the battle setups, map coordinates, terrain and neutral entities "
                + "(import them with BattleSessionDataImporter).",
                nameof(data));
        }

        if (battle < 0 || battle >= data.Setups.Length || battle >= data.MapCoordinates.Length
                       || battle >= data.Terrains.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(battle), battle, $"there are battles 0 to {data.Setups.Length - 1}");
        }

        GameState copy = GameStateCopy.Clone(game);

        // Before a battle the player is Bowie on foot.
        copy.PlayerType = PlayerVehicle.Bowie;
        // The battle state lives inside the copy, so every change below lands in the copy that is
        // returned.
        BattleState state = copy.Saved;
        BattleMapCoordinates coordinates = data.MapCoordinates[battle];
        state.Battle = battle;
        state.Map = coordinates.Map;
        state.Area = new BattleArea(coordinates.X, coordinates.Y, coordinates.Width, coordinates.Height);
        // Scratch from the saved game is dropped; the battle starts with empty lists and zeroed
        // grids.
        state.Scratch = EmptyScratch();
        GameFlags.Set(state, BattleCutsceneFlag);

        // The before-battle cutscene, unless skipped or its intro flag is already set.
        if (!skipBeforeBattleScript && !GameFlags.Check(state, IntroCutsceneFlagsStart + battle))
        {
            if (scripts is null)
            {
                throw new NotSupportedException(
                    $"battle {battle}: the before-battle cutscene plays its script (battleloop_1.asm:41, "
                    + $"beforebattlecutscenesstart.asm:24), and the caller passed neither the script tables nor the "
                    + $"choice to skip them (decision F12)");
            }

            // The before-battle script runs on the copy, after which the battle's map and index
            // are set again, so the script leaves no other map or battle behind.
            IReadOnlyList<ScriptEvent> intro = BattleScripts.BeforeBattle(copy, battle, scripts);
            if (scriptEvents is not null)
            {
                foreach (ScriptEvent entry in intro)
                {
                    scriptEvents.Add(entry);
                }
            }

            state.Map = coordinates.Map;
            state.Battle = battle;
        }

        // The trigger region flags are cleared, then every ally is healed and placed.
        for (int region = RegionFlagsStart; region <= RegionFlagsEnd; region++)
        {
            GameFlags.Clear(state, region);
        }

        // Healing comes before placing: placement skips allies at zero HP, so Peter and Lemon,
        // restored here, always get a position if the party reaches them.
        AllyStart.HealLivingAndImmortalAllies(state, data.Items);
        AllyStart.PlaceBattleParty(state, data.Setups[battle]);

        // The enemies' positions.
        EnemyStart.InitializeAllEnemiesBattlePositions(
            state,
            data.Spawns ?? throw new ArgumentException(
                "BattleStart.FromGame needs the enemy definitions (part B of the battle data).",
                nameof(data)));
        // Only the two AI tables are reset; the rest of the saved AI state is kept.
        state.Ai = state.Ai with
        {
            LastTarget = Enumerable.Repeat(NoAiTarget, AiTableSize).ToArray(),
            Memory = new byte[AiTableSize],
        };
        EnemyStart.PositionNeutralBattleEntities(state, data.NeutralEntities);
        state.Scratch.Terrain = [.. data.Terrains[battle].Cells];

        // The battle's start cutscene, unless the caller runs it later.
        if (!deferBattleStartCutscene)
        {
            // Runs last, once allies, enemies, neutral entities and terrain are all in place.
            BattleStartCutscene.Execute(state, data.BattleStartScripts);
        }

        return copy;
    }

    private static BattleState Fresh(BattleOptions? options)
    {
        var combatants = new Combatant[CombatantSlots];
        for (int slot = 0; slot < CombatantSlots; slot++)
        {
            combatants[slot] = EmptyEntry(slot);
        }

        // startbattle.asm:27's ClearBattle.
        return new BattleState
        {
            Combatants = combatants,
            TurnOrder = [],
            Options = options ?? new BattleOptions(AutoBattle: false, ControlOpponent: false, DebugMode: false),
            Scratch = EmptyScratch(),
        };
    }

    /// <summary>
    /// startbattle.asm:27's memset zero: the battle-lifetime scratch, every list
    /// empty and every grid zeroed.
    /// </summary>
    private static BattleScratch EmptyScratch() => new()
    {
        MoveString = [],
        Targets = [],
        DeadCombatants = [],
        BattlesceneActors = new byte[BattlesceneActorSlots],
        MoveCosts = new byte[MoveCostSlots],
        TotalMoveCostGrid = new byte[GridCells],
        MovableGrid = new byte[GridCells],
        OccupantGrid = new byte[GridCells],
        Terrain = new byte[GridCells],
        LevelUpResult = new byte[LevelUpResultSize],
    };

    private static Combatant EmptyEntry(int slot)
    {
        // Slots 32 to 63 are enemies, numbered from EnemiesStart: slot 40 becomes combatant 136.
        bool enemy = slot >= 32;
        var items = new ItemSlot[ItemSlots];
        for (int item = 0; item < ItemSlots; item++)
        {
            items[item] = new ItemSlot(0, false, false, false, false);
        }

        var spells = new SpellSlot[SpellSlots];
        for (int spell = 0; spell < SpellSlots; spell++)
        {
            // Unlike an ally's starting spell slots, these start at 0.
            spells[spell] = new SpellSlot(0, 1);
        }

        var combatant = new Combatant
        {
            Index = enemy ? EnemiesStart + (slot - 32) : slot,
            Side = enemy ? Side.Enemy : Side.Ally,
            Items = items,
            Spells = spells,
        };
        if (enemy)
        {
            combatant.SpellPower = 0;
            combatant.PrimaryOrder = 0;
            combatant.SecondaryOrder = 0;
            combatant.Region1 = 0;
            combatant.Region2 = 0;
            combatant.EnemyType = 0;
        }
        else
        {
            combatant.Name = string.Empty;
            combatant.Class = 0;
            combatant.Kills = 0;
            combatant.Defeats = 0;
        }

        return combatant;
    }
}
