using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Script;

namespace SF2.Core.Game;

/// <summary>
/// One battle's before-battle and after-battle cutscenes — the scripts rpt_BeforeBattleCutscenes /
/// rpt_AfterBattleCutscenes point at for battle <c>battle</c>, together with the action scripts their
/// <c>@ACT</c> commands name (data/battles/cutscenes/beforebattlecutscenes.asm,
/// afterbattlecutscenes.asm). The operands of each <c>entryN</c> follow the script exactly as the
/// engine reads them: the script/group/pointer triple, then <c>DONETALK,</c> and the action script's
/// group and pointer.
/// </summary>
/// <param name="Scripts">The packed script blobs, e.g. bcs_325 or acs_328.</param>
/// <param name="Entry">Where execution starts (entry0, 0).</param>
/// <param name="Actscripts">Every action script the cutscene may drive through <c>@ACT</c> — data/actscripts/*.asm.</param>
/// <param name="ActscriptAt">
/// Resolves one <c>@ACT</c> header pointer to its action script — the live <c>GLOBAL_ACTSCRIPTS</c>
/// table (ACTSCRIPT_TABLE, actscript.asm) feeding ActscriptFunctions (actscript.asm:443). <c>null</c>
/// resolves each id from its own <c>@!at</c> ACTSCRIPT_LOCATION (data/actscripts/*.asm:9) — right for
/// the before-battle scripts, whose ids are unique; the after-battle escape script names the handler
/// that becomes active, and two ids may share one.
/// </param>
public sealed record BattleCutscene(
    ScriptSet Scripts,
    ScriptLabel Entry,
    ActscriptLibrary Actscripts,
    Func<uint, ActPointer?>? ActscriptAt = null);

/// <summary>
/// The field a battle's surrounding scripts run on — the maps they walk the party across and the items
/// their <c>ITEMGET</c>/<c>ITEM.SCR</c> grant resolves — exactly as ExecuteMapScript resolves every map
/// command and entity operand (mapscriptengine_1.asm:1862).
/// </summary>
public sealed record BattleScriptsData(
    Func<int, BattleCutscene> BeforeBattle,
    Func<int, BattleCutscene> AfterBattle,
    FieldMapData Maps,
    BattleData? Items = null,
    /// <summary>
    /// One <c>MAP_SPRITE.SCR</c> portrait line — the table at MapSpriteScripts (mapsprites.asm:25):
    /// the in-game name and map sprite frame of every script-run member. The ally id rides in
    /// <c>wCharHold</c> — <c>ld a, [wCharHold] / ld b, a</c> (mapscriptengine_1.asm:1143) — and carries
    /// the enemy sentinel on a bench-roster battle, which is what the game-state argument is for.
    /// </summary>
    Func<GameState, int, int>? AllyMapSprite = null);

/// <summary>What running a battle's after-battle step produced.</summary>
public sealed record AfterBattleResult(AfterBattleScript Script, IReadOnlyList<ScriptEvent> Events);

/// <summary>
/// The cutscenes at a battle's entrance and exit, and the one decision SF2.Core cannot own: running
/// either of them is <i>Engine/Battle/BattleBackupState.asm</i> +
/// <i>Engine/Overworld/Script/init_ScriptCutscene.asm</i> + the
/// beforebattlecutscenes/afterbattlecutscenes bank — the field-side half of the engine's own
/// battle↔overworld split, which already lives on this side of the project (BattleEgress and
/// EncounterMap carry the map half). The battle half is untouched; this is what hands it the party
/// those cutscenes left behind.
/// </summary>
public static class BattleScripts
{
    /// <summary>
    /// wCutsceneFlags, from 450: one bit per entry, the slot being the battle's position in
    /// rpt_BeforeBattleCutscenes/rpt_AfterBattleCutscenes (the entries between them are the
    /// converted-enemy cutscenes, which have no battle).
    /// </summary>
    public const int IntroCutsceneFlagsStart = 450;

    /// <summary>wCompletedCutscenesFlags, from 500: the same bits, set when the post-battle script ran.</summary>
    public const int CompletedFlagsStart = 500;

    /// <summary>
    /// Each battle owns one bit from 450; battle 3, for example, checks and sets flag 453.
    /// </summary>
    public static int IntroFlagOf(int battle)
        => IntroCutsceneFlagsStart + battle;

    /// <summary>
    /// The completed bit sits 50 above the intro bit, so battle 3 uses flag 503.
    /// </summary>
    public static int CompletedFlagOf(int battle)
        => CompletedFlagsStart + battle;

    /// <summary>
    /// Whether the before-battle script is still owed before <c>battle</c>
    /// (engine/battle/backup_system_asm/BattleBackupState.asm:87) — it runs once per battle, and the
    /// bit is restored with the rest of the breakable flags when you lose (bankB_20, battlelost.asm:371).
    /// </summary>
    public static bool BeforeBattleDue(BattleState state, int battle)
        => !GameFlags.Check(state, IntroFlagOf(battle));

    /// <summary>
    /// Runs the before-battle script (mapscriptengine_1.asm:444) and returns what it produced.
    /// Nothing runs once its bit is set.
    /// </summary>
    public static IReadOnlyList<ScriptEvent> BeforeBattle(GameState game, int battle, BattleScriptsData data)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(data);
        // Once the intro bit is set, the cutscene delegate is never called and the caller gets an
        // empty list.
        if (!BeforeBattleDue(game.Saved, battle))
            return Array.Empty<ScriptEvent>();
        // A null from the data delegate becomes a NotSupportedException naming the battle, not a
        // null dereference inside Run.
        var cutscene = data.BeforeBattle(battle) ?? throw new NotSupportedException(
            $"battle {battle}: the before-battle cutscene's script is not in the data (rpt_BeforeBattleCutscenes, " +
            $"data/battles/cutscenes/beforebattlecutscenes.asm)");
        return Run(game, battle, "before-battle", cutscene, data);
    }

    /// <summary>
    /// Runs the after-battle script (mapscriptengine_1.asm + the afterbattlecutscenes bank) when the
    /// battle is new — the escape script when it was already won
    /// (engine/overworld/init_map_after_battle.asm:31) — and hands the battle's entry of
    /// <c>table_AfterBattleJoins</c> to the saved state
    /// (engine/battle/helper_functions/join_army_after_battle.asm:12).
    /// </summary>
    public static AfterBattleResult AfterBattle(
        GameState game, int battle, BattleScriptsData data, BattleExitData exits)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(exits);

        // This is read before the script runs, so a script that sets the completed bit itself
        // still gets this run reported as completed, not as an escape.
        bool completed = GameFlags.Check(game.Saved, CompletedFlagOf(battle));
        // An escape runs no script, so its result carries this empty list.
        var events = Array.Empty<ScriptEvent>() as IReadOnlyList<ScriptEvent>;
        if (!completed)
        {
            var cutscene = data.AfterBattle(battle) ?? throw new NotSupportedException(
                $"battle {battle}: the after-battle cutscene's script is not in the data (rpt_AfterBattleCutscenes, " +
                $"data/battles/cutscenes/afterbattlecutscenes.asm)");
            events = Run(game, battle, "after-battle", cutscene, data);
        }

        // This check runs after any script has already run, so a missing join entry fails only
        // once the script's events are produced.
        if (battle >= exits.AfterBattleJoins.Length)
            throw new NotSupportedException($"table_AfterBattleJoins has no entry for battle {battle}");
        // The join is applied on every exit, escape included, and always after the script, so it
        // acts on the party the cutscene left behind.
        ForceMembership.JoinForce(game.Saved, exits.AfterBattleJoins[battle]);
        // The choice rests on the flag as it stood before the script ran.
        return new AfterBattleResult(completed ? AfterBattleScript.AlreadyCompleted : AfterBattleScript.Ran, events);
    }

    private static IReadOnlyList<ScriptEvent> Run(
        GameState game, int battle, string which, BattleCutscene cutscene, BattleScriptsData data)
    {
        // This is checked before the world or machine is built, so nothing runs on a state without
        // a field.
        if (game.Field is null)
            throw new NotSupportedException(
                $"battle {battle}: the {which} script runs on the field (ExecuteMapScript resolves entities and " +
                $"map commands through it, mapscriptengine_1.asm:1870), and the game state has no field");
        var world = new FieldScriptWorld(
            game,
            cutscene.Actscripts,
            items: data.Items,
            allyMapSprite: data.AllyMapSprite is null ? null : ally => data.AllyMapSprite(game, ally),
            maps: data.Maps,
            actscriptAt: cutscene.ActscriptAt);
        var machine = new ScriptMachine(cutscene.Scripts, cutscene.Entry, world);
        // Resume runs until the script ends or stops on a question; a pending question throws, and
        // the events gathered so far are dropped.
        machine.Resume();
        if (machine.Pending is { } question)
            throw new NotSupportedException(
                $"battle {battle}: the {which} script asks a {question.GetType().Name}, and no vanilla before- or " +
                $"after-battle script does; a session that must answer it runs its own ScriptMachine");
        return machine.Events;
    }
}

/// <summary>
/// The battle options a game-run battle uses: the given options, or the defaults, with the game
/// state's egress map and whether the battle-start cutscene plays.
/// </summary>
internal static class GameBattleOptions
{
    public static BattleSessionOptions WithEgress(BattleSessionOptions? options, GameState state, bool playBattleStartCutscene)
    {
        // These are the defaults when no options are given; the arguments are positional, so their
        // order must follow the BattleSessionOptions constructor.
        var resolved = options ?? new BattleSessionOptions(
            EnemyPolicy.RefuseUntilAiPorted, null, null, false, false, null, false, null, ClassPriorityPolicy.Refuse);
        // The with-expression builds a new record, so given options keep their own values. Egress
        // map and cutscene switch always come from the game state and caller, even when the
        // options set them.
        return resolved with { EgressMap = state.EgressMap, PlayBattleStartCutscene = playBattleStartCutscene };
    }
}
