using System;
using System.Collections.Generic;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// Bring a unit's figure sprite on, sharpen in or turn forward: run the battlescene's side
/// code (the <c>battleMode_controlXAddr</c> table at $AE1C) with <c>doMove</c> set, which
/// copies the unit's map sprite and drops it one screen above the battlefield (the
/// <c>_01</c>/<c>_41</c> rows of <c>enemyCodes</c>), then glides it to its anchor — straight
/// down ($60 frames) when it arrives, and on the full screen enemies drop in from higher up.
/// A unit that has been in a consumable window swaps its sprite to its <c>_08</c> row first
/// (<c>battleMap_useItemCodePtr1</c>). A unit that already has its figure begins instantly
/// at its anchor instead, and only turns (<c>tileMove_singleTile_byteXvalue</c> = $FF at
/// $ACF0, 2 frames). <see cref="Direction"/> is $FF left, $01 right.
/// </summary>
public sealed record SwitchFigure(bool Enemy, int Combatant, int Direction) : BattlesceneStep;

/// <summary>
/// Bring an enemy unit on alone — the enemy half of <c>battleMode_load_switch_figures</c>
/// with only that enemy's button pressed (<c>enemy_buttonsPressed</c> <c>$000101</c> at
/// $9610): cancel its window — <c>batCancelEnemyCodes</c> ($9670), copying its map sprite
/// and dropping it into place exactly where the sprite continues, with the two units beneath
/// it disabled — then its <c>_08</c> row and the pop, so the cancel's own sprite and the
/// sprite the pop loads are the same art ($54B64, <c>enemyUnitCancel_pop2</c> at $96B4).
/// The cancel always comes after the unit's <see cref="InitialStatus"/> (the load ran first),
/// so disabling the two units is the identity — then the enemy's figure is drawn at each
/// unit's <c>battleWindow_createFigure_byteX1/2Val</c> and the cutscene's side turns, and
/// dialogue runs ($933A).
/// </summary>
public sealed record SwitchToAlone(bool Enemy, int Combatant) : BattlesceneStep;

/// <summary>
/// Finish the unit's turn animation: make it the acting unit's turn again and turn it back to
/// its anchor side.
/// </summary>
/// <param name="MakeActorIdle">
/// Bring the acting unit back its <c>$B01FB2</c> battlemode, when the begin handler set it a
/// consumable battle mode: the pop joined the unit, so its animation is over ($910E,
/// <c>batEnemyCodes.done</c> at $913A — an enemy ends on the side its <c>tileMove_swapXY</c>
/// ended it, facing its enemy row). A unit that stands as it was keeps it through its turn —
/// an attack cutscene ends with the unit still in <c>BTL_Mode_Proceed1</c>, with a ready
/// weapon held in it through the walk home and the begin spell's hold past its blink
/// ($910E, <c>end_batEnemyAttackCode</c> at $9143).
/// </param>
public sealed record EndAnimation(bool MakeActorIdle) : BattlesceneStep;

/// <summary>
/// Settle the turn windows through the animations' wind-down and into the next beat: a
/// live unit goes lowlight when fewer than two are high, and its window takes
/// <c>batWindow_setGoto_Default</c> ($918C) (<c>batEnemyCodes.battleMode_proceed1</c>, $9146,
/// <c>enemyBatCtrl_common_mode_proceed</c>, $F0CE).
/// </summary>
public sealed record SettleWindows : BattlesceneStep;

/// <summary>
/// The battlescene's opening status pass — <c>batScene1.update</c> at
/// <c>_BattleMode_Load</c> (<c>$E582</c>): all twelve units, enemies and player alike,
/// settled once, since the pop animation's cancel only lowers the enemy code
/// (<c>B22E</c> vs <c>B208</c>). <see cref="Statuses"/> holds each unit's status effects
/// after the pass, keyed by combatant.
/// </summary>
public sealed record InitialStatus(
    IReadOnlyDictionary<int, StatusEffects> Statuses) : BattlesceneStep;

/// <summary>
/// The script environment of a battle attack cutscene
/// (<c>$54222</c>'s <c>die</c> table), extending
/// [<see cref="SF2.Core.Script.ScriptWorldBase"/>]. Entity commands are ignored, and every
/// command that touches the map, followers, warps or entity actscript waits throws
/// [<see cref="NotSupportedException"/>].
/// </summary>
public sealed class BattleScriptWorld(BattleState state, SF2.Core.Data.BattleData? items = null)
    : SF2.Core.Script.ScriptWorldBase(state, items), SF2.Core.Script.IScriptNativeWorld
{
    // An entity is present when a combatant stands for it on the battlefield.
    public override bool IsEntityPresent(int entity)
        => SF2.Core.Battle.Rules.BattlefieldGrid.CombatantAt(Saved, entity).X >= 0;

    // The entity overrides below do nothing: a battle cutscene never names a map sprite.

    public override void SetEntityPosition(int entity, int x, int y, int facing) { }
    /// <summary>
    /// These setters finish without touching state, so the cutscene goes on past them.
    /// </summary>
    public override void SetEntityFacing(int entity, int facing) { }
    public override void SetEntitySprite(int entity, int sprite) { }
    public override void SetEntityLayer(int entity, int layer) { }
    public override void SetEntityDestination(int entity, int x, int y) { }
    /// <summary>
    /// Null means no placement was made, so callers must handle the missing position and facing
    /// rather than moving anything.
    /// </summary>
    public override (int X, int Y, int Facing)? MoveEntityNextToPlayer(int entity, int side)
        => null;
    /// <summary>
    /// Null likewise reports that no facing was chosen.
    /// </summary>
    public override int? FaceEntityTowards(int entity, int towards) => null;

    /// <summary>
    /// Hiding is also silent, because no figure here is tied to an entity number.
    /// </summary>
    public override void HideEntity(int entity) { }

    // A battle cutscene runs no entity actscript and creates no sprite.
    public override void StartEntityActscript(
        int entity, SF2.Core.Script.ActscriptRef actscript, bool wait) { }
    /// <summary>
    /// The wait flag is ignored in all three actscript starts, so each call returns at once and
    /// nothing is left running.
    /// </summary>
    public override void StartEntityInlineActscript(
        int entity, IReadOnlyList<byte> actscript, bool wait) { }
    public override void StartEntityActions(
        int entity, IReadOnlyList<SF2.Core.Script.EntityAction> actions, bool wait) { }
    /// <summary>
    /// Throwing here, rather than answering true or false, stops a cutscene that waits on an
    /// actscript instead of letting it loop forever or skip past the wait.
    /// </summary>
    public override bool IsEntityIdle(int entity)
        => throw new NotSupportedException("a battle cutscene waits for an entity's actscript to be idle (command 16): the battle's entity actscripts are not modelled");
    /// <summary>
    /// No entity is recorded; the requested sprite number comes back as the result, so a caller
    /// that stores it still gets a value.
    /// </summary>
    public override int CreateEntity(int entity, int x, int y, int facing, int sprite)
        => sprite;

    // The battlefield has no follower list.
    public override void AddFollower(int follower, int leader, int offsetX, int offsetY)
        => throw new NotSupportedException(
            "a battle cutscene makes an entity a follower (command 2C, 31 or 56): the battlefield has no follower list");
    /// <summary>
    /// Always zero, which matches AddFollower never succeeding.
    /// </summary>
    public override int LastFollower => 0;

    // A battle cutscene never warps: a map change belongs to the exploration loop.
    public override void QueueWarp(int map, int x, int y, int facing)
        => throw new NotSupportedException(
            "a battle cutscene warps (command 07): the battle loop has no MAP_EVENT to hand the exploration loop");

    // A battle cutscene runs no MAP_EVENT command: the commands below belong to the
    // exploration loop's MAP_EVENT flows. CopyBlocks is the one exception — it is a no-op.
    public override void CopyBlocks(int sourceX, int sourceY, int width, int height, int destinationX, int destinationY) { }
    public override void CopyRoofBlocks(int x, int y)
        => RefuseMapCommand("43 (roofEvent)");
    public override bool OpenDoor(int x, int y)
    {
        // C# flow analysis cannot see that the helper always throws, so the return below is still
        // needed for this to compile.
        RefuseMapCommand("47 (stepEvent)");
        return false;
    }
    public override void ResetMap() => RefuseMapCommand("36 (resetMap)");
    /// <summary>
    /// One override covers both load-map command numbers, hence the two in the label.
    /// </summary>
    public override void LoadMap(int map) => RefuseMapCommand("37/48 (loadMap)");
    public override void ReloadMap() => RefuseMapCommand("46 (reloadMap)");
    public override void LoadMapEntities(SF2.Core.Script.EntityListLabel list)
        => RefuseMapCommand("42 (loadMapEntities)");
    public override void ReloadEntities(SF2.Core.Script.EntityListLabel list)
        => RefuseMapCommand("44 (reloadEntities)");
    public override void LoadMapSetupEntities(int x, int y, int facing)
        => RefuseMapCommand("49 (loadEntitiesFromMapSetup)");

    /// <summary>
    /// Always throws; the label only names the refused command in the message.
    /// </summary>
    private static void RefuseMapCommand(string what)
        => throw new NotSupportedException(
            $"a battle cutscene runs map command {what}: it belongs to the exploration loop, and no vanilla battle script uses it");

    // The only native routine a battle cutscene calls is the spell priest's join.
    public bool TryCallNative(SF2.Core.Script.NativeRoutine routine, ICollection<SF2.Core.Script.ScriptEvent> events)
    {
        // Returning false lets the caller know the routine was not handled here.
        switch (routine)
        {
            case SF2.Core.Script.NativeRoutine.JaroJoinsForce:
                // The events are appended to the caller's collection in the order the join routine
                // yields them, after anything already in it.
                foreach (var e in SF2.Core.Battle.Rules.BattleCutsceneRoutines.JaroJoinsForce(Saved))
                    events.Add(e);
                // True is returned only once every event from the join has been added.
                return true;
            default:
                return false;
        }
    }
}
