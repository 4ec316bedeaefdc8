using System;
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Maps;
using SF2.Core.Game;
using SF2.Core.Script;

namespace SF2.Core.Field.Rules;

/// <summary>
/// The map's entity list and the player's place on it. A port of
/// <c>src/data/map_entities.asm</c> and <c>map_entry.asm</c>.
///
/// <para>
/// The entities are declared in this order (<c>InitializeMapEntities</c>):
/// the allies and NPCs who follow the player get 1..; then the map's setup
/// entities, in their table's order — a second entity of an ally role
/// already taken is skipped, and a dead ally stands as a blue flame; then
/// the player in 0, and the vehicle.
/// </para>
/// </summary>
public static class MapEntities
{
    /// <summary>The map setup index every battle entry passes (<c>MAP_TACTICAL_BASE</c>).</summary>
    public const int MapTacticalBase = 46;

    /// <summary>Nazca's ship, which declares no followers.</summary>
    public const int MapNazcaShip = 37;

    /// <summary><c>RAFT_UNLOCKED_FLAG</c>.</summary>
    public const int RaftUnlockedFlag = 64;

    /// <summary><c>CARAVAN_UNLOCKED_FLAG</c>.</summary>
    public const int CaravanUnlockedFlag = 65;

    /// <summary>The raft's entity slot (<c>RAFT_ENTITY</c>).</summary>
    public const int RaftSlot = 31;

    /// <summary>The script slot a special-sprite setup entity takes (<c>SPECIAL_SPRITE_ENTITY</c>).</summary>
    public const int SpecialSpriteSlot = 47;

    /// <summary><c>MSPRITE_RAFT</c>.</summary>
    public const int MapSpriteRaft = 61;

    /// <summary><c>MSPRITE_BLUE_FLAME</c>.</summary>
    public const int MapSpriteBlueFlame = 190;

    /// <summary>
    /// Both raft declarations face the raft this way, whatever way the player faces.
    /// </summary>
    private const int FacingLeft = 2;

    /// <summary>
    /// ENTITY_INDEX_LIST's second half indexes the NPCs from zero, while the
    /// setup and the script count from 128 — <c>map_setup.asm:889</c>: "the
    /// same NPC entity will be accessible from indices 0 and 128".
    /// </summary>
    private const int NpcIndexDifference = 96;

    /// <summary>ENTITY_INDEX_LIST's first half: allies, then NPCs.</summary>
    private const int AllyRoleEntries = 32;

    /// <summary>
    /// A follower of a player on the raft is parked off the map, and so is
    /// the raft's own entity then.
    /// </summary>
    private const int OffMapStandCell = 64;

    /// <summary>
    /// The map setup the current map uses under the saved flags.
    /// </summary>
    public static MapSetup CurrentMapSetup(MapSetupTables setups, GameState game)
    {
        ArgumentNullException.ThrowIfNull(setups);
        ArgumentNullException.ThrowIfNull(game);

        return setups.Current(game.Saved.Map, flag => GameFlags.Check(game.Saved, flag));
    }

    /// <summary>
    /// <c>ClearEntities</c>: every script slot is freed, and the ally and NPC
    /// role entries and the raft's are cleared so no map sees the previous
    /// one's entities.
    /// </summary>
    public static void ClearEntities(FieldState field)
    {
        ArgumentNullException.ThrowIfNull(field);

        // Every slot reads as absent until this map declares it again, so no entity of the
        // previous map stays present.
        Array.Fill(field.Entities, FieldEntity.Empty);
        Array.Clear(field.Roles.Allies);
        Array.Clear(field.Roles.Npcs);
        // Zero marks an empty role entry, and the ally check in InitializeMapEntities relies on
        // that.
        field.Roles.Raft = 0;
    }

    /// <summary>
    /// <c>InitializeMapEntities</c>: declares the map's entities into
    /// <see cref="GameState.Field"/>'s slots.
    /// </summary>
    /// <param name="declared">The slot of each setup entity, as it is placed — the scene's record of which script slot each setup entity declared into (<c>SetScriptToRun</c>).</param>
    public static void InitializeMapEntities(
        GameState game, MapSetup setup, MapGlobalData globals, CombatantMapSprites sprites, int x, int y, int facing,
        Action<int, MapEntity>? declared = null, Func<ActscriptRef, EntityActscriptKind>? kindOf = null)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(globals);
        ArgumentNullException.ThrowIfNull(sprites);

        // Clearing first means the ally-role check below sees only the roles this call has set.
        FieldState field = FieldOf(game);
        ClearEntities(field);

        // Followers start at slot 1 because slot 0 is kept for the player, who is declared after
        // the setup entities.
        int slot = InitializeFollowerEntities(game, globals, sprites, x, y, facing, firstSlot: 1);
        // With firstSlot 1, this is the number of followers declared. For example, three followers
        // take slots 1..3, slot comes back as 4, and lastFollower is 3.
        int lastFollower = slot - 1;
        int specialIndex = 0;

        // A null setup declares no setup entities, but the followers, player and vehicle are still
        // declared.
        foreach (MapEntity entity in setup?.Entities ?? ImmutableArray<MapEntity>.Empty)
        {
            int cellX = entity.X;
            int cellY = entity.Y;
            // Without kindOf, every RunsActscript entity counts as Other. kindOf lets the caller
            // classify it by its actscript.
            EntityActscriptKind script = entity.Behavior is RunsActscript runner && kindOf is not null
                ? kindOf(runner.Actscript)
                : KindOf(entity.Behavior);

            // Special sprites all share slot 47 and do not advance slot. A later one overwrites an
            // earlier one's entity, while each keeps its own role entry.
            if (entity.Mapsprite >= 240)
            {
                // A special sprite declares into its own script slot.
                SetRole(field.Roles, AllyRoleEntries + specialIndex, SpecialSpriteSlot);
                specialIndex++;
                DeclareNewEntity(field, SpecialSpriteSlot, cellX, cellY, entity.Facing, entity.Mapsprite, script, 0);
                declared?.Invoke(SpecialSpriteSlot, entity);
            }
            else if (entity.Mapsprite < 30)
            {
                // Followers declared above also fill these entries, so an ally already following
                // the player is not declared again from the setup.
                if (field.Roles.Allies[entity.Mapsprite] != 0)
                {
                    // A second entity of the ally this role already has: only
                    // the first is declared.
                    continue;
                }

                // The ally's number is its role index. Its graphic comes from its class, or is the
                // blue flame when its HP is 0.
                SetRole(field.Roles, entity.Mapsprite, slot);
                int graphic = AllyMapsprite(game, sprites, entity.Mapsprite);
                DeclareNewEntity(field, slot, cellX, cellY, entity.Facing, graphic, script, 0);
                declared?.Invoke(slot, entity);
                slot++;
            }
            else
            {
                // NPCs and special sprites share specialIndex, so their role entries run from 32
                // in table order. Index 63 lands in the raft entry, and 64 throws.
                SetRole(field.Roles, AllyRoleEntries + specialIndex, slot);
                specialIndex++;
                DeclareNewEntity(field, slot, cellX, cellY, entity.Facing, entity.Mapsprite, script, 0);
                declared?.Invoke(slot, entity);
                slot++;
            }
        }

        // Slot 0 is the player, drawn with ally 0's sprite (so it can also be the blue flame) and
        // given neither a walker nor a follower script.
        DeclareNewEntity(field, 0, x, y, facing, AllyMapsprite(game, sprites, 0), EntityActscriptKind.Other, 0);

        // WriteFollower only ever grows the list, and ClearEntities does not touch it. A longer
        // list left from an earlier map is therefore cut to this map's followers.
        if (field.Roles.Followers.Length > lastFollower)
        {
            field.Roles.Followers = field.Roles.Followers[..lastFollower];
        }

        // This must follow the player's declaration, because on the raft it rewrites slot 0's
        // sprite.
        DeclareVehicleEntity(game, x, y);
    }

    /// <summary>
    /// <c>InitializeFollowerEntities</c>: the flag-gated first phase, shared
    /// with the map loader (which re-declares followers after a switch,
    /// with <paramref name="firstSlot"/> <c>1</c> as this is called with).
    /// Returns the next free entity slot. A port: map_entry.asm.
    /// </summary>
    public static int InitializeFollowerEntities(
        GameState game, MapGlobalData globals, CombatantMapSprites sprites,
        int x, int y, int facing, int firstSlot)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(globals);
        ArgumentNullException.ThrowIfNull(sprites);

        FieldState field = FieldOf(game);
        int map = game.Saved.Map;

        // Nazca's ship (37) and the tactical battle base (46) declare
        // nothing here, whatever the globals table says.
        if (map is MapNazcaShip or MapTacticalBase)
        {
            return firstSlot;
        }

        // With the caravan unlocked, overworld maps use the overworld list instead of the usual
        // one.
        ImmutableArray<FollowerDeclaration> followers =
            GameFlags.Check(game.Saved, CaravanUnlockedFlag) && globals.IsOverworldMap(map)
                ? globals.OverworldFollowers
                : globals.Followers;

        int slot = firstSlot;
        int followerIndex = 0;

        foreach (FollowerDeclaration declaration in followers)
        {
            // A follower whose flag is clear takes no slot and no follower index, so the slots
            // stay packed.
            if (!GameFlags.Check(game.Saved, declaration.Flag))
            {
                continue;
            }

            int graphic = declaration.Entity < 30
                ? AllyMapsprite(game, sprites, declaration.Entity)
                : declaration.MapSprite;
            // Entities from 128 up are NPC numbers. Subtracting 96 puts 128 in role entry 32, the
            // first NPC entry, and 130 in 34. Entities below 128 fill the ally entries directly.
            int roleEntry = declaration.Entity < 128
                ? declaration.Entity
                : declaration.Entity - NpcIndexDifference;

            SetRole(field.Roles, roleEntry, slot);
            // Every follower starts on the player's cell, facing the player's way.
            DeclareNewEntity(field, slot, x, y, facing, graphic, EntityActscriptKind.Follower, 0);
            WriteFollower(field.Roles, followerIndex, slot);

            followerIndex++;
            slot++;
        }

        return slot;
    }

    /// <summary>
    /// <c>DeclareRaftEntity</c>: unless the player rides the caravan, the
    /// followers are moved to <paramref name="x"/>,<paramref name="y"/>;
    /// then the raft declares at its placement when it is unlocked and on
    /// the current map, or is cleared when it is on another one. Nothing
    /// happens while the player is on the raft.
    /// </summary>
    public static void DeclareRaftEntity(GameState game, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(game);

        FieldState field = FieldOf(game);

        // Returning here also leaves the followers unmoved.
        if (game.PlayerType == PlayerVehicle.Raft)
        {
            // The raft is the player's entity.
            return;
        }

        // With the caravan the followers keep their places; otherwise they are gathered on the
        // given cell.
        if (game.PlayerType != PlayerVehicle.Caravan)
        {
            foreach (int follower in field.Roles.Followers)
            {
                field.Entities[follower] = field.Entities[follower] with { X = x, Y = y };
            }
        }

        if (!GameFlags.Check(game.Saved, RaftUnlockedFlag))
        {
            return;
        }

        // An unlocked raft with no placement in GameState throws rather than choosing a map.
        var placement = game.Raft ?? throw new InvalidOperationException(
            "the raft's placement is game state (GameState.Raft, RAFT_MAP/X/Y)");
        // On another map the raft's role and slot are cleared, so a raft declared earlier on this
        // map disappears.
        if (placement.Map != game.Saved.Map)
        {
            field.Roles.Raft = 0;
            field.Entities[RaftSlot] = FieldEntity.Empty;
            return;
        }

        field.Roles.Raft = RaftSlot;
        DeclareNewEntity(field, RaftSlot, placement.X, placement.Y, FacingLeft, MapSpriteRaft, EntityActscriptKind.Other, 0);
    }

    /// <summary>
    /// <c>DeclareNewEntity</c>: the generic path — freshly declared entities
    /// are present, with the declared collision and look, and run an
    /// actscript of the given kind from its start.
    /// </summary>
    public static void DeclareNewEntity(FieldState field, int slot, int x, int y, int facing, int sprite, EntityActscriptKind script, int layer)
    {
        ArgumentNullException.ThrowIfNull(field);

        // The unsigned cast also rejects negative slots; valid slots are 0..48.
        if ((uint)slot >= 49)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), slot, $"the ROM has {49} entity slots.");
        }

        field.Entities[slot] = new FieldEntity(true, x, y, facing, sprite, layer, DeclaredCollision, DeclaredLook, new EntityActscript(script, null), null, null);
    }

    private static void DeclareVehicleEntity(GameState game, int x, int y)
    {
        FieldState field = FieldOf(game);

        // On the raft, the player's entity becomes the raft. The followers are parked on cell
        // 64,64, past the 64x64 layout's last cell 63, and their script stops following. The
        // raft's own slot goes there too.
        if (game.PlayerType == PlayerVehicle.Raft)
        {
            field.Entities[0] = field.Entities[0] with { Sprite = MapSpriteRaft };

            foreach (int follower in field.Roles.Followers)
            {
                field.Entities[follower] = field.Entities[follower] with
                {
                    X = OffMapStandCell,
                    Y = OffMapStandCell,
                    Script = new EntityActscript(EntityActscriptKind.Other, null),
                };
            }

            x = OffMapStandCell;
            y = OffMapStandCell;
        }
        else if (!GameFlags.Check(game.Saved, RaftUnlockedFlag))
        {
            return;
        }
        else
        {
            var placement = game.Raft ?? throw new InvalidOperationException(
            "the raft's placement is game state (GameState.Raft, RAFT_MAP/X/Y)");
            if (placement.Map != game.Saved.Map)
            {
                // No clearing is needed here, because ClearEntities already emptied slot 31 and
                // the raft role.
                return;
            }

            x = placement.X;
            y = placement.Y;
        }

        field.Roles.Raft = RaftSlot;
        DeclareNewEntity(field, RaftSlot, x, y, FacingLeft, MapSpriteRaft, EntityActscriptKind.Other, 0);
    }

    /// <summary>
    /// <c>GetAllyMapsprite</c>: the ally's mapsprite, or the blue flame of a
    /// dead one. A value that is no ally is taken as the mapsprite itself.
    /// </summary>
    private static int AllyMapsprite(GameState game, CombatantMapSprites sprites, int ally)
    {
        // Values from 30 up are already mapsprites and pass through unchanged.
        if (ally >= 30)
        {
            return ally;
        }

        Combatant combatant = game.Saved.Combatants[ally];

        // A dead ally is the flame whatever its class, so the class is read only for living
        // allies.
        if (combatant.Hp == 0)
        {
            return MapSpriteBlueFlame;
        }

        int? combatantClass = combatant.Class;

        if (combatantClass is null)
        {
            throw new InvalidOperationException($"ally {ally} has no class, and GetAllyMapsprite reads it (:41)");
        }

        return sprites.ForAllyInBattle(ally, combatantClass.Value, flag => GameFlags.Check(game.Saved, flag));
    }

    /// <summary>
    /// Any other behaviour throws, so a new behaviour type needs its own case here.
    /// </summary>
    private static EntityActscriptKind KindOf(EntityBehavior behavior) => behavior switch
    {
        RandomWalk or WalksPath => EntityActscriptKind.Walker,
        RunsActscript => EntityActscriptKind.Other,
        _ => throw new NotSupportedException($"the entity list's behaviour {behavior} has no field actscript kind"),
    };

    private static void SetRole(EntityRoles roles, int index, int slot)
    {
        // Entries 0..31 are allies, 32..62 are NPCs (40 goes to Npcs[8]), and 63 is the raft;
        // anything else throws.
        if ((uint)index >= 64)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"ENTITY_INDEX_LIST has {64} entries.");
        }

        if (index < AllyRoleEntries)
        {
            roles.Allies[index] = slot;
        }
        else if (index < 63)
        {
            roles.Npcs[index - AllyRoleEntries] = slot;
        }
        else
        {
            roles.Raft = slot;
        }
    }

    private static void WriteFollower(EntityRoles roles, int index, int slot)
    {
        // Followers arrive in order from 0, so each call past the end grows the array by one and
        // keeps what was already written.
        if (index < roles.Followers.Length)
        {
            roles.Followers[index] = slot;
            return;
        }

        // The followers are written in one run, in order, from index 0.
        int[] grown = new int[index + 1];
        roles.Followers.CopyTo(grown, 0);
        grown[index] = slot;
        roles.Followers = grown;
    }

    private static FieldState FieldOf(GameState game) =>
        game.Field ?? throw new InvalidOperationException(
            "the field's entity rules run between battles, where GameState.Field holds the map being explored");

    private static readonly EntityCollision DeclaredCollision = new(true, true, true);

    /// <summary>A follower's collision: map walls, no setup clipping (<c>map_entry.asm</c>'s ENTITY_COLLISION_LEADER_TEAMMATE_BITSET).</summary>
    internal static readonly EntityCollision FollowerCollision = new(true, true, false);

    private static readonly EntityLook DeclaredLook = new(0, false, false, false, false, true, false);
}
