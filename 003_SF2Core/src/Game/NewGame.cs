using System;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Data;
using SF2.Core.Data.Services;

namespace SF2.Core.Game;

/// <summary>
/// The new-game task chain (engine.asm:856-1171): the settings/party reset (.init_game_settings), the
/// opening naming and difficulty screens, and field entry.
/// </summary>
public static class NewGame
{
    /// <summary>.copy_start_data (:1409): the starting gold, the low 16 bits kept.</summary>
    public const uint StartingGold = 60;

    /// <summary>.copy_start_data (:1411): message speed 2.</summary>
    public const int StartingMessageSpeed = 2;

    /// <summary>.copy_start_data (:1412): the special-battle record seed.</summary>
    public const uint StartingSpecialBattleRecord = 359_999;

    /// <summary>The free-roaming slot sentinel.</summary>
    public const int NotCurrentlyInBattle = 255;

    /// <summary>Game flag 78: set when the difficulty pick has bit 0.</summary>
    public const int DifficultyFlagLow = 78;

    /// <summary>Game flag 79: set when the difficulty pick has bit 1.</summary>
    public const int DifficultyFlagHigh = 79;

    /// <summary>Game flag 80: set on field entry.</summary>
    public const int FlagEnteredField = 80;

    /// <summary>The DealsItems prop's bytes: cleared at new game (memset, :953-954).</summary>
    public const int DealsItemsBytes = 64;

    /// <summary>The map-setup temp flags: 128 flags scrubbed at field entry (flagVariablesReinit, :1753-1770).</summary>
    public const int MapSetupTempFlagsStart = 0x100;
    public const int MapSetupTempFlagsCount = 0x80;

    /// <summary>The opening scene's ally index.</summary>
    public const int Bowie = 0;

    /// <summary>The one opening placement: map 3 at tile (56, 3), entry 3 (.warp_to_first_field, :1178-1189).</summary>
    public static MapPlacement StartPlacement { get; } = new(3, 56, 3, 3);

    public static void Run(GameState state, BattleData data)
    {
        // Both arguments are checked before any state changes.
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        InitializeGameSettings(state);
        AllyStart.CreateCombatants(state.Saved, data);
        // Gold is assigned after the settings reset, so 60 is the value left no matter what the
        // mask kept.
        state.Saved.Gold = StartingGold;
    }

    /// <summary>The settings/party clear (.init_game_settings, :856-941).</summary>
    public static void InitializeGameSettings(GameState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var battle = state.Saved;
        battle.SetFlags = Array.Empty<int>();
        battle.DealsItems = new byte[DealsItemsBytes];
        battle.CaravanItems = Array.Empty<byte>();
        // Gold is a u16 at +0xe; the fresh start keeps only its low half.
        battle.Gold &= 0xFFFF;
        state.PlayerType = PlayerVehicle.Bowie;
        battle.Map = 0;
        battle.Battle = 0;
        state.NoBattleMessages = false;
        state.EgressMap = 0;
        state.SpecialBattleRecord = StartingSpecialBattleRecord;
        state.MessageSpeed = StartingMessageSpeed;
    }

    /// <summary>
    /// The canonical new-game flow: the opening screens, then field entry.
    /// </summary>
    public static ServiceRoutine WitchNewGame(BattleData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The screens routine is built once and reused on every run of the returned routine,
        // always followed by field entry.
        var menu = WitchNewGameScreens(data);
        return new ServiceRoutine(context =>
        {
            menu(context);
            EnterField(context.State, data);
        });
    }

    /// <summary>
    /// The opening screens without the field jump: the starting party, the ally's name, the difficulty pick
    /// and the opening messages, ending with a save request.
    /// </summary>
    public static ServiceRoutine WitchNewGameScreens(BattleData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return context =>
        {
            var state = context.State;
            Run(state, data);

            // Name the opening ally first.
            var ask = context.Ask<NameAllyAnswer>(new NameAllyQuestion(Bowie));
            // Run must come first, because it creates the combatants that are indexed here.
            state.Saved.Combatants[Bowie].Name = ask.Name;

            // The ally joins message, carrying the ally as its argument.
            context.Emit(new MessageShown(223, [0]));

            // The difficulty pick: bit 0 and bit 1 of the choice each set a flag.
            context.Emit(new MessageShown(232, Array.Empty<int>()));
            var difficultyAnswer = context.Ask<WitchMenuAnswer>(new WitchMenuQuestion(WitchMenu.Difficulty, 0, [0, 1, 2, 3]));
            // A null choice (no selection) counts as 0, so neither flag is set and message 233 is
            // shown.
            var difficulty = difficultyAnswer.Choice.GetValueOrDefault();
            if ((difficulty & 1) != 0)
            {
                GameFlags.Set(state.Saved, DifficultyFlagLow);
            }
            if ((difficulty & 2) != 0)
            {
                GameFlags.Set(state.Saved, DifficultyFlagHigh);
            }
            // The pick also offsets the message: choice 3 sets both flags and shows message 236.
            context.Emit(new MessageShown(233 + difficulty, Array.Empty<int>()));

            context.Emit(new MessageShown(224, Array.Empty<int>()));
            // Map and EgressMap both point at the first field before the save request, so the save
            // records it.
            state.Saved.Map = StartPlacement.Map;
            state.EgressMap = StartPlacement.Map;
            context.Emit(new SaveRequested());
        };
    }

    /// <summary>The new-game field entry (init_game_settings .warp_to_first_field, :1162-1189).</summary>
    public static void EnterField(GameState state, BattleData data)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        var battle = state.Saved;
        // The step counter drops by 20000 as a 16-bit value, floored at zero (:1172-1176).
        var stepCounter = (short)(state.StepCounter - 20000);
        // A negative result floors to zero, so the counter never wraps below zero. This includes
        // large counts whose 16-bit result has the top bit set: 60000 - 20000 = 40000 reads as
        // negative.
        if (stepCounter < 0)
        {
            state.StepCounter = 0;
        }
        else
        {
            state.StepCounter = stepCounter;
        }
        // .AfterBattleHeal_Loop (:1183-1186): living and immortal allies settle.
        AllyStart.HealLivingAndImmortalAllies(battle, data.Items);
        battle.Map = StartPlacement.Map;
        battle.Battle = null;
        // flagVariablesReinit (:1753-1770): the 128 map-setup temp flags scrub, then the entered-field bookkeeping bit.
        for (var flag = MapSetupTempFlagsStart; flag < MapSetupTempFlagsStart + MapSetupTempFlagsCount; flag++)
        {
            // This clears flags 256 through 383 (0x100 to 0x17F).
            GameFlags.Clear(battle, flag);
        }
        // This is set after the scrub. Flag 80 lies outside the scrubbed range, so it stays set.
        GameFlags.Set(battle, FlagEnteredField);
    }
}
