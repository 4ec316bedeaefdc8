using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Random;

namespace SF2.Core.Battle.Rules;

// The in-battle ally and enemy AI's attack routines: aiCommand_Attack, DetermineBattleaction,
// DetermineMuddledBattleaction, ProcessLineAttacker and ProcessExploder, over the targeting/range
// and movement (AiMovement) routines.
//
// The public entry is Attack. The ROM command takes the attacker in d0 and a second word in d1;
// arguments wider than a byte are refused.
//
// Attack's int result is 0 once an action and a move string are built, or 65535 when the attacker
// stays put.
public static class AiAttack
{
    // the end-marker target of a choice with nothing to do.
    public const int NoTarget = 0xff;
    // whole action type 3 -- stay put, do nothing.
    public const int ActionStay = 3;
    // an exploder's Burst Rock action.
    private const int ActionBurstRock = 4;
    // the muddled action.
    private const int ActionMuddled = 5;
    // the line attacker's action.
    private const int ActionPrismLaser = 6;
    private const byte EndOfString = 0xff;
    // Attack's result when the attacker stays put.
    public const int ReturnStay = 65535;
    // the low seven bits of a combatant index.
    private const int CombatantIndexMask = 127;
    private const int AlliesNumber = 30;
    private const int EnemyKrakenArm = 59;
    private const int EnemyKrakenHead = 87;
    // spell_BurstRock, an exploder's spell.
    private const int SpellBurstRock = 25;
    // four item slots per combatant.
    private const int ItemSlots = 4;
    // the item index field's low seven bits.
    private const int ItemIndexMask = 127;
    // whole action types.
    internal const int ActionAttack = 0;
    internal const int ActionCastSpell = 1;
    internal const int ActionUseItem = 2;
    // spell_Aqua's index.
    private const int SpellAqua = 40;
    // the movetype whose attack priority class list a spellcaster's choice reads.
    private const int MageMovetype = 11;
    // the capacity of the priority lists.
    private const int Capacity = 48;
    // pt_AttackPriorityClassesForMovetype's entry size.
    private const int ClassCount = 32;
    // the priority ceiling.
    private const byte Priority15 = 15;

    // aiCommand_Attack. attacker is d0, extra its d1 word; a non-byte argument is refused.
    public static int Attack(
        BattleState state,
        AiAttackData data,
        int attacker,
        int extra)
    {
        // Either argument with a bit above the low byte is refused; attacker 0x85 passes, 0x185
        // throws.
        if (((attacker & ~0xff) | (extra & ~0xff)) != 0)
            throw new System.NotSupportedException(
                $"aiCommand_Attack with d0 = ${attacker:X}, d1 = ${extra:X}: the routine's dice read "
                + "the whole of d6.w and the target word keeps d0's upper byte");
        AiTargetingScratch ai = RequireScratch(state);
        Targeting.PrioritizeTargetsForAttackAiCommand(state, data.Targeting, attacker);
        BattleActionChoice choice = DetermineBattleaction(state, data, attacker);
        // whole action 3: the routine returns at once, nothing built.
        if (choice.Action == ActionStay)
        {
            StayPut(state);
            return ReturnStay;
        }
        int defender = choice.Target;

        if (DetermineMuddledBattleaction(state, attacker, defender))
        {
            // Only Type changes; the target and item fields keep whatever the previous action
            // left.
            state.Scratch.Action = state.Scratch.Action with { Type = ActionMuddled };
            state.Scratch.MoveString = [NoTarget];
            return 0;
        }

        Combatant self = BattlefieldGrid.CombatantAt(state, attacker);
        int weaponRange;
        int weaponMinRange;
        if (choice.Action == ActionUseItem)
        {
            int slot = ai.ItemSlot;
            // The unsigned cast also refuses a negative slot.
            if ((uint)slot >= ItemSlots)
                throw new System.NotSupportedException(
                    $"aiCommand_Attack item slot {slot}: the ROM reads past the four item slots");
            // The full item word is stored, while only its low seven bits index the item table
            // below.
            int itemWord = ItemEntry.Word(self.Items[slot]);
            // whole action type 2.
            state.Scratch.Action = state.Scratch.Action with
            {
                Type = ActionUseItem,
                ItemSlot = slot,
                Target = defender,
                ItemOrSpell = itemWord
            };
            // An item use records the attacker itself as its last target, not the defender.
            RecordLastTarget(state, attacker, attacker);
            SpellEntry spell = data.Targeting.Battle.Items[itemWord & ItemIndexMask].UseSpell;
            (weaponRange, weaponMinRange) = SpellRange(data, spell.Raw);
        }
        else if (choice.Action == ActionCastSpell)
        {
            state.Scratch.Action = state.Scratch.Action with
            {
                Type = ActionCastSpell,
                ItemOrSpell = ai.Spell,
                Target = defender
            };
            RecordLastTarget(state, attacker, defender);
            (weaponRange, weaponMinRange) = SpellRange(data, ai.Spell);
        }
        else if (choice.Action == ActionAttack)
        {
            // The defender goes into ItemOrSpell; Target keeps its old value.
            state.Scratch.Action = state.Scratch.Action with { Type = ActionAttack, ItemOrSpell = defender };
            RecordLastTarget(state, attacker, defender);
            (weaponRange, weaponMinRange) = UnarmedOrWeaponRange(data, self);
        }
        else
        {
            return ReturnStay;
        }
        BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
        Combatant defenderCombatant = BattlefieldGrid.CombatantAt(state, defender);
        AttackPosition attackPosition = Targeting.DetermineAttackPosition(
            state.Scratch, defenderCombatant.X, defenderCombatant.Y, weaponRange, weaponMinRange);
        if (attackPosition.IsNone)
            throw new System.NotSupportedException(
                $"aiCommand_Attack: no attack position for target {defender}; "
                + "BuildMoveStringForAi would start from cell ($FF, $FF)");
        AiMovement.BuildMoveStringForAi(state, (int)attackPosition.X, (int)attackPosition.Y);
        return 0;
    }

    // whole action type 3 with an empty move string.
    private static void StayPut(BattleState state)
    {
        state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
        state.Scratch.MoveString = [NoTarget];
    }

    // AI_LAST_TARGET_TABLE: an enemy attacker records its target.
    private static void RecordLastTarget(BattleState state, int attacker, int recorded)
    {
        if (!BattlefieldGrid.IsEnemy(attacker)) return;
        int enemyIndex = attacker & CombatantIndexMask;
        // Only the low seven bits of the attacker index the table.
        if (enemyIndex >= state.Ai.LastTarget.Length)
            throw new System.NotSupportedException(
                $"AI_LAST_TARGET_TABLE write at index {enemyIndex}: the table holds "
                + $"{state.Ai.LastTarget.Length} entries");
        state.Ai.LastTarget[enemyIndex] = (byte)recorded;
    }

    // the spell's range and minimum range from data.Targeting.Battle.Spells.
    private static (int max, int min) SpellRange(AiAttackData data, int spellEntry)
    {
        var definition = data.Targeting.Battle.Spells.Find(new SpellEntry((byte)spellEntry));
        return (definition.MaxRange, definition.MinRange);
    }

    // the equipped weapon's (maximum, minimum) range; without a weapon, the Kraken's arm and head
    // have their own ranges and every other combatant reaches (1, 0).
    private static (int max, int min) UnarmedOrWeaponRange(
        AiAttackData data, Combatant self)
    {
        int? weaponIndex = BattlefieldRanges.EquippedWeapon(data.Targeting.Battle, self);
        if (weaponIndex is { } weapon)
        {
            var item = data.Targeting.Battle.Items[weapon];
            return (item.MaxRange, item.MinRange);
        }
        int type;
        if (BattlefieldGrid.IsEnemy(self.Index))
        {
            type = self.EnemyType
                   ?? throw new System.NotSupportedException($"enemy {self.Index} has no enemy type");
        }
        else
        {
            var classes = data.Targeting.Battle.Classes.Definitions;
            int classHandled = self.Class
                ?? throw new System.InvalidOperationException($"ally {self.Index} has no class");
            if ((uint)classHandled >= classes.Length)
                throw new System.NotSupportedException(
                    $"ally {self.Index} of class {classHandled}: table_ClassTypes has {classes.Length} entries");
            // The value is the class type times 30 plus the ally's index, cut to a byte, so an
            // ally can land on a Kraken value. Class type 2 with ally 27 gives 87 and range (3,
            // 1); class type 9 with ally 0 gives 270, which wraps to 14.
            type = (byte)classes[classHandled].Type * AlliesNumber + self.Index;
        }
        return (byte)type switch
        {
            EnemyKrakenArm => (2, 1), EnemyKrakenHead => (3, 1), _ => (1, 0)
        };
    }

    // DetermineMuddledBattleaction: true for a target at the start of the attacker's own side, false
    // for any target other than the attacker itself, and a coin toss when the attacker targets itself.
    public static bool DetermineMuddledBattleaction(BattleState state, int attacker, int defender)
    {
        bool enemy = BattlefieldGrid.IsEnemy(attacker);
        // Only the low byte of defender is compared: against 0x80 for an enemy attacker, 0x00 for
        // an ally.
        if ((byte)defender == (enemy ? 0x80 : 0x00))
            return true;
        if ((byte)defender != (byte)attacker) return false;
        // A random number is drawn only on this self-targeting path.
        return Sf2Random.Draw(state, 2) != 0;
    }

    // processLineAttacker: fire the laser at the first target it faces, else stay put.
    public static void ProcessLineAttacker(
        BattleState state, AiAttackData data, int attacker)
    {
        BattlefieldRanges.BuildTargetsArray(state, false);
        ActionTargets.GetLaserFacing(state, data.ActionTargets.Lasers, attacker);
        if (state.Scratch.Targets.Length != 0)
        {
            state.Scratch.Action = state.Scratch.Action with
            {
                Type = ActionPrismLaser, ItemOrSpell = state.Scratch.Targets[0]
            };
            state.Scratch.MoveString = [NoTarget];
        }
        else
        {
            StayPut(state);
        }
    }

    // AI_Exploder: Burst Rock when a target is in reach and the roll allows, else a move.
    public static void ProcessExploder(
        BattleState state,
        AiAttackData data,
        AttackPositionFinder findAttackPosition,
        int attacker,
        ClassPriorityPolicy classPriority = ClassPriorityPolicy.Refuse)
    {
        BattlefieldRanges.BuildTargetsArray(state, false);
        ActionTargets.PopulateTargetsListForSpell(state, data.ActionTargets, attacker, SpellBurstRock);
        // The roll is drawn only when a target is in reach, so an empty list leaves the random
        // sequence untouched. The roll must equal 4, the Burst Rock action's value.
        if (state.Scratch.Targets.Length != 0 && AiMovement.RandomUnder(state, 6) == ActionBurstRock)
        {
            // The action's target is the exploder itself.
            state.Scratch.Action = state.Scratch.Action with
            {
                Type = ActionBurstRock, ItemOrSpell = SpellBurstRock, Target = attacker
            };
            state.Scratch.MoveString = [NoTarget];
        }
        else
        {
            AiMovement.Move(state, data.Movement, findAttackPosition, attacker, 0, classPriority);
            // Set after Move runs, so any action type Move left is replaced by stay.
            state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
        }
    }

    // the action's target, priority and type. The targeting scratch must be projected.
    public static BattleActionChoice DetermineBattleaction(BattleState state, AiAttackData data, int attacker)
    {
        AiTargetingScratch ai = RequireScratch(state);
        // Keeps only the low byte of attacker.
        attacker &= NoTarget;
        if (ai.AttackTargetCount > Capacity || ai.SpellTargetCount > Capacity || ai.ItemTargetCount > Capacity)
            throw new System.NotSupportedException(
                $"a reachable-target count above {Capacity}: the ROM's lists hold {Capacity} entries");
        // Bit 0 is attack, bit 1 spell and bit 2 item; attack and item targets give 0b101.
        int reach = (ai.AttackTargetCount != 0 ? 0b001 : 0)
                    | (ai.SpellTargetCount != 0 ? 0b010 : 0)
                    | (ai.ItemTargetCount != 0 ? 0b100 : 0);
        if (reach == 0)
            return new BattleActionChoice(NoTarget, 0, ActionStay);
        int action = ChooseAction(state, ai, reach);
        (int count, byte[] targets, byte[] movements, byte[] priorities) = action switch
        {
            ActionCastSpell => (ai.SpellTargetCount, ai.SpellTargets, ai.SpellMovement, ai.SpellPriorities),
            ActionUseItem => (ai.ItemTargetCount, ai.ItemTargets, ai.ItemMovement, ai.ItemPriorities),
            _ => (ai.AttackTargetCount, ai.AttackTargets, ai.AttackMovement, ai.AttackPriorities)
        };
        // Priorities compare as signed bytes starting from 0, so a byte of 0x80 or above never
        // raises the maximum. If every priority reads negative, no entry equals 0 and the
        // empty-list throw below fires.
        sbyte maximumPriority = 0;
        for (int i = count - 1; i >= 0; i--)
            if (maximumPriority <= (sbyte)priorities[i])
                maximumPriority = (sbyte)priorities[i];

        byte priority = (byte)maximumPriority;
        // From 15 up, the returned priority is clamped to 15. Since maximumPriority is the largest
        // value, the boss test below still keeps only entries equal to it.
        bool boss = maximumPriority >= Priority15;
        if (boss) priority = Priority15;
        var listDefender = new System.Collections.Generic.List<byte>();
        var listPriorities = new byte[Capacity];
        // Walks the lists from the last entry down, so listDefender and the movement bytes are
        // stored in reverse of the scratch order. The class filter and the final tie-break both
        // see that reversed order.
        for (int i = count - 1; i >= 0; i--)
        {
            bool similar = boss ? maximumPriority <= (sbyte)priorities[i] : priorities[i] == (byte)maximumPriority;
            if (!similar) continue;
            // listPriorities receives the movement bytes, not the priorities; the class filter and
            // the final pick compare these.
            listPriorities[listDefender.Count] = movements[i];
            listDefender.Add(targets[i]);
        }
        // The top-priority list, in reversed order, becomes the scratch targets; the class filter
        // may replace it.
        state.Scratch.Targets = listDefender.ToArray();

        if (listDefender.Count == 1)
            return new BattleActionChoice(listDefender[0], priority, action);
        if (listDefender.Count == 0)
            throw new System.NotSupportedException(
                "DetermineBattleaction with no target of the highest priority: the ROM's do-while copy "
                + "(:279-284) of an empty list runs 65,536 times through the stack");

        bool attackerIsEnemy = BattlefieldGrid.IsEnemy(attacker);
        byte[] successes = new byte[Capacity];
        // Copied so the class filter can overwrite the picks without touching listDefender.
        for (int i = 0; i < listDefender.Count; i++) successes[i] = listDefender[i];
        int possibleDefenders = listDefender.Count;

        // Only an enemy attacker whose top priority reached 15 narrows the picks by class.
        if (attackerIsEnemy && priority >= Priority15)
        {
            BattleActionChoice? byClass = ChooseByClass(
                state, data, attacker, action,
                listDefender, successes, listPriorities, out possibleDefenders);
            // A non-null result is always the stay choice. Otherwise possibleDefenders now counts
            // the narrowed picks, at least one.
            if (byClass is { } by) return by;
            if (possibleDefenders == 1) return new BattleActionChoice(successes[0], priority, action);
        }

        // among the remaining defenders, the one with the highest movement priority.
        sbyte priorityInPointer = -1;
        byte confirmDefender = 0;
        for (int i = 0; i < possibleDefenders; i++)
        {
            if (priorityInPointer > (sbyte)listPriorities[i]) continue;
            priorityInPointer = (sbyte)listPriorities[i];
            confirmDefender = successes[i];
        }

        // Stays put when the best movement byte is 0xff, which reads as -1 and so never rises
        // above the start value.
        if (priorityInPointer == -1) return new BattleActionChoice(NoTarget, 0, ActionStay);
        return new BattleActionChoice(confirmDefender, priority, action);
    }

    // ChooseAction: attack, cast or use an item, by which of them have targets in reach.
    private static int ChooseAction(
        BattleState state,
        AiTargetingScratch ai,
        int reach)
    {
        int moveKind = reach & 0b110;
        if (moveKind == 0) return ActionAttack;
        bool canAttack = (reach & 0b001) != 0;
        // With both spells and items in reach the choice is a coin flip between them, and a plain
        // attack is never picked.
        if (moveKind == 0b110)
            return AiMovement.RandomUnder(state, 2) == 1 ? ActionUseItem : ActionCastSpell;
        if ((moveKind & 0b010) != 0)
        {
            // Aqua is always cast. Otherwise a draw of 2 or 4 casts, and any other draw attacks
            // when an attack target exists.
            if (ai.Spell == SpellAqua) return ActionCastSpell;
            bool cast = Sf2Random.Draw(state, 6) is 2 or 4;
            return cast ? ActionCastSpell : canAttack ? ActionAttack : ActionCastSpell;
        }
        else
        {
            // An item is used on a draw of 3 or 5, or whenever no attack target exists.
            bool use = Sf2Random.Draw(state, 6) is 3 or 5;
            return use ? ActionUseItem : canAttack ? ActionAttack : ActionUseItem;
        }
    }

    // narrows the picks to the allies of the first class in the attacker's movetype's priority class
    // list; returns a stay choice when the scan runs past the list's capacity.
    private static BattleActionChoice? ChooseByClass(
        BattleState state,
        AiAttackData data,
        int attacker,
        int action,
        System.Collections.Generic.List<byte> list,
        byte[] picks,
        byte[] movementsList,
        out int pickCount)
    {
        pickCount = list.Count;
        int moveType = BattlefieldGrid.CombatantAt(state, attacker).MoveType;
        var classes = data.Movement.AttackPriorityClasses;
        if (moveType >= classes.Length)
            throw new System.NotSupportedException(
                $"pt_AttackPriorityClassesForMovetype has no entry for movetype {moveType}");
        // A spell cast always reads movetype 11's list; the attacker's own movetype is still
        // bounds-checked first.
        ImmutableArray<byte> priorities = action == ActionCastSpell
            ? classes[MageMovetype]
            : classes[moveType];
        if (priorities.Length < ClassCount)
            throw new System.NotSupportedException(
                $"an attack priority class list of {priorities.Length} entries; the ROM reads {ClassCount}");
        int total = list.Count;
        var filteredList = new System.Collections.Generic.List<byte>();
        var winners = new byte[Capacity];
        var winnerMovements = new byte[Capacity];
        // Targets is cleared here and reset after each match, so after the scan it holds every
        // class match, not just the kept class.
        state.Scratch.Targets = System.Array.Empty<byte>();
        // Every pick is tested against each class slot in list order, so filteredList groups
        // matches by slot and winners[0] holds the class of the earliest slot with a match. Enemy
        // defenders never match.
        for (int priorityList = 0; priorityList < ClassCount; priorityList++)
        {
            int characterPosition = 0;
            while (true)
            {
                int defender = picks[characterPosition];
                if (!BattlefieldGrid.IsEnemy(defender))
                {
                    Combatant ally = BattlefieldGrid.CombatantAt(state, defender);
                    byte allyType = (byte)(ally.Class
                                           ?? throw new System.InvalidOperationException(
                                               $"ally {defender} has no class"));
                    if (allyType == priorities[priorityList])
                    {
                        winners[filteredList.Count] = allyType;
                        winnerMovements[filteredList.Count] = movementsList[characterPosition];
                        filteredList.Add((byte)defender);
                        state.Scratch.Targets = [.. filteredList];
                    }
                }

                characterPosition = (byte)(characterPosition + 1);
                // The capacity test comes before the end test, so a full list of 48 picks ends in
                // a stay choice.
                if (characterPosition >= Capacity) return Nothing();
                if ((byte)total == characterPosition) break;
            }
        }

        if (filteredList.Count == 0) return Nothing();
        // The second pass keeps only the allies of that first class. It rewrites the caller's
        // picks and movementsList in place from the front, and pickCount becomes their count.
        byte wantedType = winners[0];
        int newLength = 0;
        int remaining = filteredList.Count;
        int index = 0;
        while (true)
        {
            if (winners[index] == wantedType)
            {
                picks[newLength] = filteredList[index];
                movementsList[newLength] = winnerMovements[index];
                newLength++;
            }

            index++;
            if (index >= Capacity) return Nothing();
            if (--remaining == 0) break;
        }

        pickCount = (byte)newLength;
        return null;
    }

    private static BattleActionChoice Nothing() => new(NoTarget, 0, ActionStay);

    // the targeting scratch, which must be projected.
    private static AiTargetingScratch RequireScratch(BattleState state) =>
        state.Scratch.AiTargeting
        ?? throw new System.InvalidOperationException(
            "the AI targeting scratch is not projected; declare ProjectionScope.AiTargeting");
}

// AiAttack's verdict: the chosen target, the priority it registered and the action type.
public readonly record struct BattleActionChoice(int Target, int Priority, int Action);

public readonly record struct AiPosition(int X, int Y);
