using System;
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Random;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Battle item accounting and the battle's experience/gold award: the used or broken item, the
/// enemy's item drop, the items on the deals list, and the experience-and-gold award.
/// </summary>
public static class ItemsAndRewards
{
    /// <summary>The four item slots of a combatant (CombatantStats item block, $42-$49).</summary>
    private const int ItemSlotCount = 4;

    /// <summary>Item 127: the "Nothing" the compaction leaves behind a removed item.</summary>
    private const int ItemNothing = 127;

    /// <summary>Item 110: Taros's Sword, whose enemy drop also waits for a random roll.</summary>
    private const int ItemTarosSword = 110;

    /// <summary>Item 102: Iron Ball, whose enemy drop also waits for a random roll.</summary>
    private const int ItemIronBall = 102;

    /// <summary>Item 68: Counter Sword, whose enemy drop also waits for a random roll.</summary>
    private const int ItemCounterSword = 68;

    /// <summary>The battle action type of using an item (BSA_UseItem, sf2enums.asm:580).</summary>
    private const int UseItemActionType = 2;

    /// <summary>The range of the roll that breaks a used item.</summary>
    private const int ChanceToBreakUsedItem = 4;

    /// <summary>The range of the extra roll of the special enemy items.</summary>
    private const int RandomItemDropChance = 32;

    /// <summary>The range of each of the two experience rolls.</summary>
    private const int ExpRollRange = 16;

    /// <summary>DealsItems.3: fifteen copies of an item (battlecommands.asm:1677).</summary>
    private const int DealsMaxPerItem = 15;

    /// <summary>The even item of a byte pair: bits 7-4 (battlecommands.asm:1683-1691).</summary>
    private const int DealsAddEven = 0x10;

    /// <summary>The odd item of a byte pair: bits 3-0.</summary>
    private const int DealsAddOdd = 0x01;

    /// <summary>ForceMaxGold, sf2.asm:168: the ceiling of the shared gold word.</summary>
    private const ulong ForceMaxGold = 9999999;

    /// <summary>The broken bit of the battlescene item word.</summary>
    private const int BrokenBit = 0x8000;

    /// <summary>The enemy bit of a combatant index.</summary>
    private const int EnemyBit = 0x80;

    /// <summary>The item index of an item word.</summary>
    private const int ItemIndexMask = 0x7F;

    /// <summary>The first enemy combatant index: the enemy index minus this is the enemy entity.</summary>
    private const int EnemyCombatantStart = 128;

    /// <summary>The value of an absent current battle: no drop block names 255.</summary>
    private const int NoBattle = 255;

    /// <summary>
    /// DecreaseBattleItemCounter (battlecommands.asm:1289-1350). After a use item action, an item
    /// that is neither a weapon nor a ring is used up and removed, the slots compacting. A
    /// breakable weapon or ring of an ally is removed if it was already broken, and otherwise
    /// breaks on a zero roll; an unbreakable one and an enemy's item are kept. Returns what was
    /// lost, for the message.
    /// </summary>
    public static ItemLoss? BreakUsedItem(BattleState state, int actor, ImmutableArray<ItemDefinition> items)
    {
        var action = state.Scratch.Action;
        // Only use-item actions lose or break an item. Every other action type returns null.
        if (action.Type != UseItemActionType)
        {
            return null;
        }

        var battlesceneItem = state.Scratch.BattlesceneItem;
        // The item word keeps the broken flag in bit 15. Only its low 7 bits index the table.
        var definition = items[battlesceneItem & ItemIndexMask];
        if (!definition.IsWeapon && !definition.IsRing)
        {
            // Null when the slot already held nothing (code 3).
            return RemoveItemBySlot(state, actor, ValidSlot(action.ItemSlot), items) != 0 ? null : ItemLoss.UsedUp;
        }

        if (!definition.IsBreakable)
        {
            return null;
        }

        // An enemy's item does not break.
        if (IsEnemy(actor))
        {
            // This check sits after the consumable branch, so an enemy still uses up a consumable.
            // Only its weapons and rings never break.
            return null;
        }

        // The high bit says "Broken."
        if ((battlesceneItem & BrokenBit) != 0)
        {
            // The broken flag comes from the battlescene item word, not from the slot.
            RemoveItemBySlot(state, actor, ValidSlot(action.ItemSlot), items);
            return ItemLoss.Destroyed;
        }

        // Only a zero draw breaks the item. Any other value leaves it intact.
        if (DrawOrDebug(state, ChanceToBreakUsedItem) != 0)
        {
            return null;
        }

        BreakItemBySlot(state, actor, ValidSlot(action.ItemSlot));
        return ItemLoss.Broke;
    }

    /// <summary>
    /// ReceiveEnemyItem_FromEnemy (itemstats.asm:1077-1246): when an ally's action kills an enemy,
    /// the first drop block of this battle for that enemy whose item the enemy still holds may
    /// drop. Counter Sword, Iron Ball and Taros's Sword also need a zero roll, and each drop flag
    /// drops only once. The item leaves the enemy and goes into the actor's first "Nothing" slot;
    /// if the actor is dead or full, a rare item goes into the deals stock instead.
    /// </summary>
    public static void DropEnemyItem(
        BattleState state,
        int actor,
        int target,
        ImmutableArray<EnemyItemDrop> drops,
        ImmutableArray<ItemDefinition> items)
    {
        if (IsEnemy(actor))
        {
            return; // an enemy actor has no inventory to receive into
        }

        if (!IsEnemy(target))
        {
            return;
        }

        // Frame throws when no battlescene frame is set. The side checks above return first
        // without needing one.
        if (Frame(state).TargetDies == 0)
        {
            return;
        }

        // A null battle becomes 255, which no drop block names, so nothing drops.
        var battleId = state.Battle ?? NoBattle;
        var combatant = Find(state, target);
        // Enemy combatants start at 128: combatant 130 is enemy entity 2.
        int enemyEntity = target - EnemyCombatantStart;

        // The first block of the current battle for this enemy whose item it still holds.
        EnemyItemDrop? found = null;
        int itemSlot = -1;
        foreach (var drop in drops)
        {
            if (drop.Battle != battleId || drop.EnemyEntity != enemyEntity)
            {
                continue;
            }
            // A block whose item the enemy no longer holds is skipped, so a later block for the
            // same enemy can still match.
            var slot = FindItemSlot(combatant, drop.Item);
            if (slot < 0)
            {
                continue;
            }

            found = drop;
            itemSlot = slot;
            break;
        }

        if (found is null)
        {
            return;
        }

        int item = found.Item;
        // The roll is drawn before the flag check, so these three items use up a random draw even
        // when their flag is already recorded.
        if (item is ItemCounterSword or ItemIronBall or ItemTarosSword
            && DrawOrDebug(state, RandomItemDropChance) != 0)
        {
            return;
        }

        // Each drop flag drops once.
        if (Array.IndexOf(state.EnemyItemDropFlags, found.DroppedFlag) >= 0)
        {
            return;
        }

        // The flags array is replaced by one a slot longer, then sorted, so the flags stay in
        // ascending order.
        var newFlags = new int[state.EnemyItemDropFlags.Length + 1];
        Array.Copy(state.EnemyItemDropFlags, newFlags, state.EnemyItemDropFlags.Length);
        newFlags[^1] = found.DroppedFlag;
        state.EnemyItemDropFlags = newFlags;
        Array.Sort(state.EnemyItemDropFlags);

        // The item leaves the enemy before the actor's slots are tried, so a non-rare item the
        // actor cannot take is lost.
        RemoveItemBySlot(state, target, itemSlot, items);
        var combatant2 = Find(state, actor);
        // A dead actor does not receive the item even with a free slot.
        if (combatant2.Hp == 0)
        {
            AddRareItemToDeals(state, item, items); // the actor is dead
        }
        else if (!AddItem(combatant2, item))
        {
            AddRareItemToDeals(state, item, items); // the actor's items are full
        }
    }

    /// <summary>
    /// The experience-and-gold award (CalcExpGoldRewards, battlecommands.asm:1327-1551): the
    /// battlescene experience, halved in the listed battles when the target is not on the actor's
    /// side, one up and one down on two zero rolls (as a 16-bit word), at least 1; the battlescene
    /// gold is added to the shared gold value. Returns the experience.
    /// </summary>
    public static int GiveExpAndGold(BattleState state, ImmutableArray<int> halvedExpBattles)
    {
        var exp = state.Scratch.BattlesceneExp;
        var battle = state.Battle ?? NoBattle;
        // Halving needs both conditions: the target on the other side and the battle on the list.
        // For example, 15 becomes 7.
        if (Frame(state).TargetIsOnSameSide == 0 && halvedExpBattles.Contains(battle))
        {
            exp >>= 1;
        }
        // Both rolls are always drawn, in this order, and two hits cancel out.
        if (DrawOrDebug(state, ExpRollRange) == 0)
        {
            // The mask keeps the 16-bit wrap: 0xFFFF plus 1 becomes 0.
            exp = (exp + 1) & 0xFFFF; // dw arithmetic
        }
        if (DrawOrDebug(state, ExpRollRange) == 0)
        {
            exp = (exp - 1) & 0xFFFF;
        }
        // Read as a signed 16-bit word, 0 and 0x8000-0xFFFF are not positive and become 1. For
        // example, 1 halved to 0 becomes 1.
        if ((short)exp <= 0)
        {
            exp = 1;
        }

        var gold = state.Scratch.BattlesceneGold;
        // With no gold there is no call, so a stored gold value above the cap is left as it is.
        if (gold != 0)
        {
            IncreaseGold(state, (uint)gold);
        }
        return exp;
    }

    /// <summary>
    /// Add to the one shared gold value, capped at 9,999,999. Returns the new gold.
    /// </summary>
    internal static uint IncreaseGold(BattleState state, uint amount)
    {
        // The sum is taken in 64 bits so it cannot wrap before the cap. Example: 9,999,000 plus
        // 5,000 caps at 9,999,999.
        ulong total = (ulong)state.Gold + amount;
        if (total > uint.MaxValue || total > ForceMaxGold)
        {
            // A stored value already above the cap is lowered to it, even when amount is 0.
            total = ForceMaxGold;
        }

        state.Gold = (uint)total;
        return state.Gold;
    }

    /// <summary>
    /// Mark the item at a slot broken instead of removing it.
    /// </summary>
    private static void BreakItemBySlot(BattleState state, int index, int slot)
    {
        var combatant = Find(state, index);
        var item = combatant.Items[slot];
        if (item.Item == ItemNothing)
        {
            return; // a no-op on nothing
        }

        // Only the Broken flag changes. The item stays in its slot with its other flags.
        combatant.Items[slot] = item with { Broken = true };
    }

    /// <summary>
    /// RemoveItemBySlotNumber (item.asm:294-350): remove the item at a slot, compact the slots,
    /// and recompute the derived stats. Returns 0 when an item was removed, 3 when the slot held
    /// nothing.
    /// </summary>
    internal static int RemoveItemBySlot(BattleState state, int index, int slot, ImmutableArray<ItemDefinition> items)
    {
        var combatant = Find(state, index);
        int result = 3; // a 0 only when the item was there
        // The slot is not range-checked here, so callers pass 0-3.
        if (combatant.Items[slot].Item != ItemNothing)
        {
            RemoveAndArrangeItems(combatant, slot);
            result = 0;
        }

        // Stats are recomputed even when the slot held nothing.
        DerivedStats.UpdateCombatantStats(state, index, items);
        return result;
    }

    /// <summary>
    /// The items above the slot slide down one slot and the last slot becomes "Nothing".
    /// </summary>
    internal static void RemoveAndArrangeItems(Combatant c, int slot)
    {
        // Example: removing slot 1 of A, B, C, D leaves A, C, D, Nothing. Moved items keep their
        // flags.
        for (int i = slot; i < ItemSlotCount - 1; i++)
        {
            c.Items[i] = c.Items[i + 1];
        }

        c.Items[ItemSlotCount - 1] = Nothing;
    }

    /// <summary>Give an item to the first "Nothing" slot (item.asm:455-459).</summary>
    private static bool AddItem(Combatant c, int item)
    {
        for (int i = 0; i < ItemSlotCount; i++)
        {
            if (c.Items[i].Item == ItemNothing)
            {
                // Every flag starts clear, so a dropped item arrives unbroken and unequipped.
                c.Items[i] = new ItemSlot(item, false, false, false, false);
                return true;
            }
        }

        return false;
    }

    /// <summary>The first slot holding an item.</summary>
    private static int FindItemSlot(Combatant c, int item)
    {
        for (int i = 0; i < ItemSlotCount; i++)
        {
            // With duplicates, the first slot holding the item is returned.
            if (c.Items[i].Item == item)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A rare item goes into the deals stock; any other item is lost.
    /// </summary>
    private static void AddRareItemToDeals(BattleState state, int item, ImmutableArray<ItemDefinition> items)
    {
        if (!items[item].Type.HasFlag(ItemTypeFlags.Rare))
        {
            return;
        }

        AddItemToDeals(state, item);
    }

    /// <summary>
    /// Add one copy to the deals stock: two counts a byte, the even item in the high nibble, the
    /// odd item in the low nibble, at most fifteen copies; an index outside the stock throws.
    /// </summary>
    internal static void AddItemToDeals(BattleState state, int item)
    {
        // Only the low 7 bits index the stock.
        int index = item & ItemIndexMask;
        // Two items share a byte: item 4 is the high nibble of byte 2 and item 5 its low nibble.
        int byteIndex = index / 2;
        if (byteIndex >= state.DealsItems.Length)
        {
            throw new NotSupportedException(
                $"AddItemToDeals: item {index} is outside the {state.DealsItems.Length}-byte deals stock");
        }

        int value = state.DealsItems[byteIndex];
        bool even = index % 2 == 0;
        // DealsMaxPerItem also serves as the low-nibble mask 0x0F.
        int number = even ? value >> 4 : value & DealsMaxPerItem;
        // A nibble holds at most 15. Adding to 15 would carry into the neighbouring item, so a
        // full count is left as it is.
        if (number == DealsMaxPerItem)
        {
            return;
        }

        state.DealsItems[byteIndex] = (byte)(value + (even ? DealsAddEven : DealsAddOdd));
    }

    /// <summary>
    /// Remove one copy from the deals stock, leaving a zero count as it is; an index outside the
    /// stock throws.
    /// </summary>
    internal static void RemoveItemFromDeals(BattleState state, int item)
    {
        int index = item & ItemIndexMask;
        int byteIndex = index / 2;
        if (byteIndex >= state.DealsItems.Length)
        {
            throw new NotSupportedException(
                $"RemoveItemFromDeals: item {index} is outside the {state.DealsItems.Length}-byte deals stock");
        }

        int value = state.DealsItems[byteIndex];
        bool even = index % 2 == 0;
        int number = even ? value >> 4 : value & DealsMaxPerItem;
        // Subtracting from zero would borrow from the neighbouring nibble, so a zero count is left
        // as it is.
        if (number == 0)
        {
            return;
        }

        state.DealsItems[byteIndex] = (byte)(value - (even ? DealsAddEven : DealsAddOdd));
    }

    private static int DrawOrDebug(BattleState state, int range) => Sf2Random.Draw(state, range);

    private static BattlesceneFrame Frame(BattleState state) =>
        state.Battlescene ?? throw new InvalidOperationException("the battlescene frame scope is not declared for this routine");

    private static Combatant Find(BattleState state, int index) =>
        state.Combatants.Single(c => c.Index == index);

    /// <summary>
    /// Indexes with bit 7 set, 128 and up, are enemies.
    /// </summary>
    private static bool IsEnemy(int index) => (index & EnemyBit) != 0;

    private static int ValidSlot(int slot)
    {
        if (slot < 0 || slot >= ItemSlotCount)
        {
            throw new NotSupportedException(
                $"battlescene item slot {slot} is outside the actor's {ItemSlotCount} item slots (sf2enums.asm:178)");
        }

        return slot;
    }

    /// <summary>"Nothing" with no flags: the placeholder RemoveItemBySlotNumber writes (item.asm:318-325).</summary>
    private static ItemSlot Nothing => new(ItemNothing, false, false, false, false);
}
