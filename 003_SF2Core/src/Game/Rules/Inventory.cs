using System;
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;

namespace SF2.Core.Game.Rules;

/// <summary>
/// Inventory mutation from event scripts, ported from DATASEG.ASM and EVDATA.ASM.
/// Every item returns its result byte in AY: 0 on success, 1 when there is no free
/// slot, 2 when nothing was removed because the item is cursed.
/// </summary>
public static class Inventory
{
    private const int SlotCount = 4;

    // ITEM_NOTHING: an empty slot's item.
    private const int ItemNothing = 0x7F;

    // The event form's broken bit.
    private const int BrokenBit = 1 << 15;
    private const int IndexMask = 0x7F;

    // The mandatory-item line of script 1.
    private const int MandatoryItemReceived = 0xD5;

    // UC_AddItemToAllyItemTable: the entry's bit 15 is carried into the new slot.
    public static int AddItem(BattleState state, int combatant, int entry)
    {
        Combatant target = BattlefieldGrid.CombatantAt(state, combatant);

        var slot = new ItemSlot(entry & IndexMask, Equipped: false, AiUsable: false, DroppedByEnemy: false, Broken: (entry & BrokenBit) != 0);
        // A false from AddItem means all four slots are taken, so the result is 1.
        return ItemMenuActions.AddItem(target, slot) ? 0 : 1;
    }

    // UC_RemoveItemByIndex.
    public static int RemoveItemBySlot(
        BattleState state,
        int combatant,
        int slot,
        ImmutableArray<ItemDefinition> items)
    {
        return ItemsAndRewards.RemoveItemBySlot(state, combatant, slot, items);
    }

    // UC_DropItemByIndex: an empty slot returns 3, an equipped cursed item 2, and
    // anything else is dropped (0).
    public static int DropItemBySlot(
        BattleState state,
        int combatant,
        int slot,
        ImmutableArray<ItemDefinition> items)
    {
        Combatant target = BattlefieldGrid.CombatantAt(state, combatant);
        ItemSlot entry = target.Items[slot];

        // 3 stays only for an empty slot; stats are recomputed whatever the result.
        int result = 3;
        if (entry.Item != ItemNothing)
        {
            result = 2;
            // An unequipped cursed item can still be dropped; only an equipped one stays.
            if (!items[entry.Item].IsCursed || !entry.Equipped)
            {
                ItemsAndRewards.RemoveAndArrangeItems(target, slot);
                result = 0;
            }
        }

        DerivedStats.UpdateCombatantStats(state, combatant, items);
        return result;
    }

    // UC_EquipItemByIndex.
    public static int EquipItemBySlot(
        BattleState state,
        int combatant,
        int slot,
        ImmutableArray<ItemDefinition> items)
    {
        Combatant target = BattlefieldGrid.CombatantAt(state, combatant);
        return ItemMenuActions.EquipItemBySlot(state, items, target, slot);
    }

    // UC_UnequipAlliesItemsByIndex's cursed-aware form.
    public static int UnequipItemBySlotIfNotCursed(
        BattleState state,
        int combatant,
        int slot,
        ImmutableArray<ItemDefinition> items)
    {
        Combatant target = BattlefieldGrid.CombatantAt(state, combatant);
        return ItemMenuActions.UnequipItemBySlotIfNotCursed(state, items, target, slot);
    }

    // UC_UnequipAllItemsIfNotCursed: every equipped item that is not cursed is taken off.
    public static void UnequipAllItemsIfNotCursed(
        BattleState state,
        int combatant,
        ImmutableArray<ItemDefinition> items)
    {
        Combatant target = BattlefieldGrid.CombatantAt(state, combatant);

        for (int slot = 0; slot < SlotCount; slot++)
        {
            ItemSlot entry = target.Items[slot];
            // Empty and unequipped slots are skipped before the definition lookup.
            if (!entry.Equipped || entry.Item == ItemNothing)
            {
                continue;
            }

            if (!items[entry.Item].IsCursed)
            {
                // Cursed items stay equipped and are not reported.
                target.Items[slot] = entry with { Equipped = false };
            }
        }

        DerivedStats.UpdateCombatantStats(state, combatant, items);
    }

    // UC_AddItemToDealsItemTable / AI_RemoveItemFromDealsTable.
    public static void AddItemToDeals(BattleState state, int item)
    {
        ItemsAndRewards.AddItemToDeals(state, item);
    }

    public static void RemoveItemFromDeals(BattleState state, int item)
    {
        ItemsAndRewards.RemoveItemFromDeals(state, item);
    }

    // UC_ReceiveMandatoryItem, EVDATA.ASM. The item goes to the first member with a
    // free slot (the force is refreshed first) and the message reports the receiver
    // first and the item second. A full force refuses the item and reports the failure
    // result, unless the discard dialog is allowed, which is not ported.
    public static int ReceiveMandatoryItem(ServiceContext context, int item, int discardAllowed)
    {
        BattleState state = context.State.Saved;

        // Refreshed first so that Targets lists the current members in order.
        ForceMembership.UpdateForce(state);

        foreach (byte member in state.Scratch.Targets)
        {
            Combatant target = BattlefieldGrid.CombatantAt(state, member);
            // A member counts as full when four slots hold something other than Nothing.
            if (target.Items.Count(held => held.Item != ItemNothing) >= SlotCount)
            {
                continue;
            }

            ItemMenuActions.AddItem(
                target,
                new ItemSlot(item & IndexMask, Equipped: false, AiUsable: false, DroppedByEnemy: false, Broken: (item & BrokenBit) != 0));

            // The message's words: receiver, then the item with its broken bit.
            context.Emit(new MessageShown(
                MandatoryItemReceived,
                [member, item & (IndexMask | BrokenBit)]));

            // Only the first member with room receives the item.
            return 0;
        }

        if (discardAllowed == 0)
        {
            // 1 reports a full force with no discard; nothing is added.
            return 1;
        }

        throw new System.NotSupportedException(
            "ReceiveMandatoryItem: the discard path (d1 != 0) is not ported; no vanilla caller passes it (map06 and map31 both pass 0)");
    }
}
