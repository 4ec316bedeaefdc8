namespace SF2.Core.Script;

using System;
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Data;

/// <summary>
/// The world a battle script reads and changes through, wrapping the battle state that carries
/// the flags.
/// </summary>
public abstract class ScriptWorldBase : IScriptWorld
{
    protected const int AllySlots = 30; // ally_status_array is 30 long (maingame.inc:2210)
    /// <summary>
    /// Enemy ids carry this bit: enemy slot index 5 is entity 0x85.
    /// </summary>
    protected const int EnemyBit = 0x80;
    /// <summary>
    /// A bit in a combatant's Activation word, set and cleared by SetAiControl.
    /// </summary>
    private const int AiControlledBit = 0x04;
    /// <summary>
    /// An ally's active flag is this plus its id: ally 3 is flag 0x23.
    /// </summary>
    private const int ActiveFlagsStart = 0x20;
    private int? _textCursor;

    /// <summary>Whether the entity is placed in the active map — <c>TestEnemyPresent</c>
    /// (<c>docs/entities.md</c>, "Placement").</summary>
    public abstract bool IsEntityPresent(int entity);

    /// <summary>
    /// Places an entity: its handle's <c>field_CBA8</c> words (0..3 index, 4/5/6 coordinates and
    /// facing, 10..12 destination) and its sprite.
    /// </summary>
    public abstract void SetEntityPosition(int entity, int x, int y, int facing);

    /// <summary>Turns the entity, keeping its drawing mode — <c>sf2_entity_SetSpecialState</c>'s
    /// direction byte.</summary>
    public abstract void SetEntityFacing(int entity, int facing);

    /// <summary>Draws the entity with a character sprite — <c>sf2_entity_SetSpecialState</c>'s
    /// type byte (entitystates.asm:223).</summary>
    public abstract void SetEntitySprite(int entity, int sprite);

    /// <summary>Moves the entity to another drawing layer.</summary>
    public abstract void SetEntityLayer(int entity, int layer);

    /// <summary>
    /// Walks the entity toward the destination — the routine on its handle's
    /// <c>EntityState.routine</c>. A routine that quits walks once (<c>sf2_entity_AI_DeltaPos</c>,
    /// entitystates.asm:1337); one that latches inside the step (<c>WalkLastEntityX</c> and the
    /// followers' <c>WalkReturnA3LatchQuitStates</c>) walks until arrival.
    /// </summary>
    public abstract void SetEntityDestination(int entity, int x, int y);

    /// <summary>
    /// Moves the entity to an ally's side — <c>sf2_entity_MoveNextToPlayer</c>
    /// (mapscriptengine_1.asm:3845) — and returns where it went, or <c>null</c>.
    /// </summary>
    public abstract (int X, int Y, int Facing)? MoveEntityNextToPlayer(int entity, int side);

    /// <summary>
    /// Turns the entity to face a target — <c>sf2_entity_FaceTowards</c>
    /// (mapscriptengine_1.asm:3582); <c>null</c> is the routine's untouched return.
    /// </summary>
    public abstract int? FaceEntityTowards(int entity, int towards);

    /// <summary>
    /// Clears the entity's sprite ready for reuse — <c>sf2_entity_HideAndClearRoutines</c>
    /// (mapscriptengine_1.asm:3175).
    /// </summary>
    public abstract void HideEntity(int entity);

    /// <summary>
    /// Creates an entity on a free handle and returns it.
    /// </summary>
    public abstract int CreateEntity(int entity, int x, int y, int facing, int sprite);

    /// <summary>
    /// Runs an entity's actscript. <c>wait</c> is whether the script's next command waits for the
    /// entity's schedule to finish.
    /// </summary>
    public abstract void StartEntityActscript(int entity, ActscriptRef actscript, bool wait);

    /// <summary>
    /// Runs an inline <c>dc.b</c> actscript: <c>sf2_entity_UseTempActScript</c> copies it onto the
    /// handle's <c>temp_actscript</c> block (<c>mapscriptengine_1.asm:3007</c>).
    /// </summary>
    public abstract void StartEntityInlineActscript(int entity, IReadOnlyList<byte> actscript, bool wait);

    /// <summary>Runs a schedule of entity actions directly.</summary>
    public abstract void StartEntityActions(int entity, IReadOnlyList<EntityAction> actions, bool wait);

    /// <summary>
    /// Whether the entity is free to accept a new job — nothing running, walking, or due
    /// (<c>sf2_entity_IsIdle</c>, mapscriptengine_1.asm:2357).
    /// </summary>
    public abstract bool IsEntityIdle(int entity);

    /// <summary>
    /// Puts <c>follower</c> behind its leader at the given offset —
    /// <c>battlemode_14_AddNextLeaderToEntities</c> (battlemode_first.asm:4529).
    /// </summary>
    public abstract void AddFollower(int follower, int leader, int offsetX, int offsetY);

    /// <summary>The place-order's last placement, or <c>-1</c> (mapscriptengine_1.asm:2191).</summary>
    public abstract int LastFollower { get; }

    /// <summary>
    /// Queues the warp to the new map for the engine to place as the battle exit.
    /// </summary>
    public abstract void QueueWarp(int map, int x, int y, int facing);

    /// <summary>
    /// Copies an area of map blocks onto another — <c>op_CopyMapBlocks</c>;
    /// <c>width</c> and <c>height</c> count blocks.
    /// </summary>
    public abstract void CopyBlocks(
        int sourceX,
        int sourceY,
        int width,
        int height,
        int destinationX,
        int destinationY);

    /// <summary>
    /// Copies a source block's roof onto another block — <c>op_CopyMapBlockRoof</c>'s
    /// <c>sf2_MapModify_CopyBlockRoof</c> call (mapscriptengine_1.asm:1764).
    /// </summary>
    public abstract void CopyRoofBlocks(int x, int y);

    /// <summary>Opens a block's door — <c>op_OpenDoor</c>'s
    /// <c>sf2_MapModify_OpenDoor</c> call (mapscriptengine_1.asm:1575).</summary>
    public abstract bool OpenDoor(int x, int y);

    /// <summary>
    /// Restores the active map — <c>op_ResetMap</c>'s <c>GlobalMapReset</c>, which re-reads the
    /// whole map from ROM (maingame.inc:33).
    /// </summary>
    public abstract void ResetMap();

    /// <summary>
    /// Sets the active map — <c>op_LoadMap</c>'s <c>SetupMap</c>, which clears entity positions,
    /// world states, and the view before the new map's spawn entry draws (maingame.inc:79).
    /// </summary>
    public abstract void LoadMap(int map);

    /// <summary>
    /// Starts the active map's enter sequence again — <c>op_ReloadMap</c>'s
    /// <c>MapEnterSequenceSetup</c>, with no map id set (maingame.inc:53).
    /// </summary>
    public abstract void ReloadMap();

    /// <summary>
    /// Places a list's entities — <c>op_LoadMapEntities</c>.
    /// </summary>
    public abstract void LoadMapEntities(EntityListLabel list);

    /// <summary>
    /// Places a list's entities again.
    /// </summary>
    public abstract void ReloadEntities(EntityListLabel list);

    /// <summary>
    /// Places the map-setup entities (<c>op_LoadMapSetupEntities</c>) at the given spot, facing
    /// <c>facing</c>.
    /// </summary>
    public abstract void LoadMapSetupEntities(int x, int y, int facing);

    protected ScriptWorldBase(BattleState saved, BattleData? items = null)
    {
        // The battle state is required; item data may be left out.
        ArgumentNullException.ThrowIfNull(saved);
        Saved = saved;
        Items = items;
    }

    /// <summary>The battle's state — the saved flags plus the encounter's own marks.</summary>
    public BattleState Saved { get; }

    /// <summary>The item data the derived stats are updated from. <c>null</c> leaves the derived
    /// stats as they are.</summary>
    public BattleData? Items { get; }

    /// <summary>Tests a flag's bit in the saved flags (<c>test_flag</c>, battleruntime.asm:195).</summary>
    public bool IsFlagSet(int flag) => GameFlags.Check(Saved, flag);

    /// <summary>Sets a flag's bit in the saved flags; with <c>value</c> false it clears the bit
    /// instead (<c>test_set_flag</c>/<c>test_clear_flag</c>, battleruntime.asm:210/234).</summary>
    public void SetFlag(int flag, bool value)
    {
        if (value)
        {
            GameFlags.Set(Saved, flag);
        }
        else
        {
            GameFlags.Clear(Saved, flag);
        }
    }

    /// <summary>
    /// The dialogue names' cursor (<c>DIALOGUE_NAME_INDEX</c>, maingame.inc:3033). <c>null</c> in a
    /// world whose battle state does not keep it.
    /// </summary>
    public virtual int? TextCursor
    {
        // Held here only; a derived world may override the property to read its own state.
        get => _textCursor;
        set => _textCursor = value;
    }

    /// <summary>
    /// The dialogue names' words (<c>DIALOGUE_NAMES_ARRAY</c>, maingame.inc:3032).
    /// </summary>
    public virtual IReadOnlyList<int> DialogueNames => Array.Empty<int>();

    /// <summary>
    /// Writes one dialogue name word (<c>op_SetNames</c>/<c>op_addtoBattleparty</c>) — the engine's
    /// battle state does not keep <c>DIALOGUE_NAME_INDEX</c>, so a world it drives declines.
    /// </summary>
    public virtual void SetDialogueName(int slot, int value) =>
        throw new NotSupportedException(
            $"dialogue name word {slot} cannot be written: this world keeps no DIALOGUE_NAME_INDEX (the battle state does not hold it)");

    /// <summary>
    /// The dialogue number (<c>DIALOGUE_NUMBER</c>, maingame.inc:3051). <c>null</c> where the
    /// world's state does not keep it.
    /// </summary>
    public virtual uint? DialogueNumber => null;

    /// <summary>
    /// Joins a battle-party ally to the force's current member set
    /// (<c>ally_cmd_35_BattleParty</c>, allycommands.asm:1873).
    /// </summary>
    public void JoinForce(int ally) => ForceMembership.JoinForce(Saved, ally);

    /// <summary>
    /// The class of a battle-party ally; refuses when the engine's state holds none.
    /// </summary>
    public int ClassOf(int ally)
    {
        var member = BattlefieldGrid.CombatantAt(Saved, ally);
        return member.Class
            ?? throw new NotSupportedException(
                $"ally {ally} has no class in the engine's state, and command 08 shows it in its join line");
    }

    /// <summary>
    /// Command 51: adds the ally to the battle party, sending one member out in its place.
    /// Does nothing when the ally's active flag is already set.
    /// </summary>
    public void AddToBattleParty(int ally)
    {
        var id = ally;
        // Slot 0 is written before the active check, so it ends as -1 even when the ally is
        // already active. This base SetDialogueName throws, so command 51 needs a world that
        // overrides it.
        SetDialogueName(0, -1);
        if (GameFlags.Check(Saved, ActiveFlagsStart + id))
        {
            return;
        }

        ForceMembership.UpdateForce(Saved);
        var members = BattleParty.Members(Saved);
        // An empty party throws here instead of reaching members[^1], which would index an empty
        // list.
        if (members.Count == 0)
        {
            throw new NotSupportedException(
                $"command 51 with an empty battle party: the ROM's loop counts down from {members.Count - 2} and reads past the list (mapscriptengine_1.asm:1683-1697)");
        }

        // The replacement ally is the first, in slot order, with no HP left — the party's last
        // member when none has fallen.
        var replacement = members[^1];
        // The last member is already the default, so the scan stops one short. With members [4, 7,
        // 9] and 7 at 0 HP, 7 is sent out; with nobody at 0 HP, 9 is.
        for (var index = 0; index < members.Count - 1; index++)
        {
            if (BattlefieldGrid.CombatantAt(Saved, members[index]).Hp == 0)
            {
                replacement = members[index];
                break;
            }
        }

        // Overwrites the -1 written above with the member being sent out.
        SetDialogueName(0, replacement);
        AllyStart.LeaveBattleParty(Saved, replacement);
        // The replacement leaves before the new ally joins.
        ForceMembership.JoinBattleParty(Saved, id);
    }

    /// <summary>
    /// Sets or clears an ally's AI-controlled activation bit; setting it also joins the ally to
    /// the force.
    /// </summary>
    public void SetAiControl(int ally, bool aiControlled)
    {
        var id = ally;
        var combatant = BattlefieldGrid.CombatantAt(Saved, id);
        if (aiControlled)
        {
            // The OR sets only this bit and leaves the rest of Activation as it was.
            combatant.Activation |= AiControlledBit;
            // Only setting the bit joins the force; clearing it does not take the ally out.
            ForceMembership.JoinForce(Saved, id);
        }
        else
        {
            // ~0x04 cast to ushort is 0xFFFB, so only this bit is cleared.
            combatant.Activation &= unchecked((ushort)~AiControlledBit);
        }
    }

    /// <summary>
    /// Gives every ally slot its maximum HP and MP back and clears the temporary statuses, then
    /// updates the derived stats when item data is present.
    /// </summary>
    public void ResetAlliesBattleStats()
    {
        // Every ally slot is reset, whether or not it is in the party, so a slot at 0 HP comes
        // back at full HP.
        for (var id = 0; id < AllySlots; id++)
        {
            var combatant = BattlefieldGrid.CombatantAt(Saved, id);
            combatant.Hp = combatant.HpMax;
            combatant.Mp = combatant.MpMax;
            // The record copy keeps every status field not listed here.
            combatant.Status = combatant.Status with
            {
                Muddle2 = false,
                Muddle = 0,
                Sleep = 0,
                Silence = 0,
                Slow = 0,
                Boost = 0,
                AttackUp = 0,
            };
            var items = Items;
            // Without item data the derived stats keep their previous values. With it, each slot
            // is updated right after its own reset.
            if (items is not null)
            {
                DerivedStats.UpdateCombatantStats(Saved, id, items.Items);
            }
        }
    }

    /// <summary>Whether the character is in the defeated list (CharIsInDeadList,
    /// <c>entities.md</c>, "charIsInDeadList"; scriptroutines.asm:3503).</summary>
    public bool IsInDefeatedList(int character) =>
        Saved.Scratch.DeadCombatants.Contains((byte)character);

    /// <summary>Whether the character's battle slot has 0 hp (IsCharacterDead, <c>entities.md</c>,
    /// "isCharacterDead"; battleruntime.asm:109).</summary>
    public bool IsCharacterDead(int character) => BattlefieldGrid.CombatantAt(Saved, character).Hp == 0;

    /// <summary>
    /// Adds <c>character</c> to the list, after the entries already there.
    /// </summary>
    public void AddDefeated(int character)
    {
        // There is no duplicate check: adding a character twice lists it twice, and ReviveDefeated
        // removes every copy. The byte cast keeps only the low 8 bits of the id.
        Saved.Scratch.DeadCombatants = Saved.Scratch.DeadCombatants
            .Concat(new[] { (byte)character })
            .ToArray();
    }

    /// <summary>
    /// Adds every enemy slot the battle left unplaced (x = -1), scanning in slot order.
    /// </summary>
    public void AddDefeatedAlliesWithNoPosition()
    {
        // Entries already in the list stay first and found slots are appended after them. A slot
        // that is already listed is appended again.
        var added = Saved.Scratch.DeadCombatants.ToList();
        // Scans the 32 enemy ids 0x80 through 0x9F.
        for (var index = 0; index < 32; index++)
        {
            var combatant = BattlefieldGrid.CombatantAt(Saved, EnemyBit + index);
            // An X of -1 marks a slot as unplaced.
            if (combatant.X == -1)
            {
                added.Add((byte)(EnemyBit + index));
            }
        }

        Saved.Scratch.DeadCombatants = added.ToArray();
    }

    /// <summary>Removes an entity from the list — command 43's clear, a no-op when the entity is
    /// not in it.</summary>
    public void ReviveDefeated(int character)
    {
        var who = (byte)character;
        // Removes every entry equal to the id, not just the first.
        Saved.Scratch.DeadCombatants = Saved.Scratch.DeadCombatants
            .Where(c => c != who)
            .ToArray();
    }

    /// <summary>Whether the entity is an ally slot (below <see cref="AllySlots"/>) with 0 hp
    /// (IsDeadCharacter, <c>entities.md</c>, "IsDeadCharacter").</summary>
    public bool IsDeadAlly(int entity) =>
        (entity & EnemyBit) == 0 && entity < AllySlots
        && BattlefieldGrid.CombatantAt(Saved, entity).Hp == 0;

    /// <summary>
    /// Sets whether the entity is drawn resizable. This world draws no size, so it refuses to
    /// make an entity resizable.
    /// </summary>
    public virtual void SetEntityResizable(int entity, bool resizable)
    {
        // Passing false is accepted and does nothing; only true throws.
        if (resizable)
        {
            throw new NotSupportedException($"command 50 sets entity {entity}'s drawn size, which this world does not draw");
        }
    }

    /// <summary>
    /// Called when the script yields; does nothing by default.
    /// </summary>
    public virtual void Yielded() { }
}
