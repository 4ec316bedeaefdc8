using System;
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;

namespace SF2.Core.Game.Rules;

/// <summary>
/// The two item windows: ported from EquipMenu.Run in EQUIPMEN.ASM.
/// </summary>
public static class EquipWindows
{
    // ITEM_NOTHING, ITEM_UNARMED (Item.i) and the four equipment positions.
    private const int ItemNothing = 0x7F;
    /// <summary>
    /// Bit 7 set: masking it with ItemNothing, as the preview does, gives item 0, while ItemNothing
    /// itself stays 0x7F.
    /// </summary>
    private const int ItemUnarmed = 0x80;

    private const int Positions = 4;
    /// <summary>
    /// One past the last held position (0 to 3), so a filler entry never names a real slot.
    /// </summary>
    private const int NothingSlot = 4;

    // The scripted lines for a refused exchange and for a cursed item.
    private const int CurseProhibitsExchange = 0x2B;
    private const int IsCursed = 0x22;

    /// <summary>
    /// Runs the weapon window and then the ring window exactly as EquipMenu.Run does. Returns
    /// false when the weapon window was declined, in which case the ring window is not shown.
    /// </summary>
    public static bool Run(ServiceContext context, ImmutableArray<ItemDefinition> items, int member)
    {
        ArgumentNullException.ThrowIfNull(context);

        BattleState state = context.State.Saved;
        Combatant combatant = DerivedStats.CombatantAt(state, member);

        // This only repeats when the ring window is declined after a weapon window was shown.
        for (;;)
        {
            // EquipMenu_GetWeaponArray + window 6.
            EquipEntry[] weapons = PositionsOf(state, items, member, EquipKind.Weapon);
            // The count comes separately because PositionsOf always pads to four entries, so
            // weapons.Length is always four.
            int weaponCount = ItemMenuActions.EquippableItems(state, items, member, EquipKind.Weapon).Count;

            if (weaponCount > 0)
            {
                // Negative when no weapon is equipped; the question then gets no starting cursor.
                int oldSlot = ItemMenuActions.EquippedSlot(combatant, items, EquipKind.Weapon);
                // This may equip slot 0 before the window opens, and Apply then reads that as the
                // old weapon.
                PrepareWindow(context, items, combatant, oldSlot, weaponCount);

                EquipMenuAnswer weapon = context.Ask<EquipMenuAnswer>(new EquipMenuQuestion(
                    member,
                    EquipKind.Weapon,
                    weapons,
                    RowOf(weapons, oldSlot)));

                // B at the weapon window closes both.
                if (weapon.Choice == null)
                {
                    return false;
                }

                Apply(context, items, combatant, member, EquipKind.Weapon, weapons, weapon.Choice.Value);
            }

            // EquipMenu_GetRingArray + window 7.
            EquipEntry[] rings = PositionsOf(state, items, member, EquipKind.Ring);
            int ringCount = ItemMenuActions.EquippableItems(state, items, member, EquipKind.Ring).Count;
            // With no ring to offer, the weapon choice already applied stands and the run counts
            // as accepted.
            if (ringCount == 0)
            {
                return true;
            }

            int oldRing = ItemMenuActions.EquippedSlot(combatant, items, EquipKind.Ring);
            PrepareWindow(context, items, combatant, oldRing, ringCount);

            EquipMenuAnswer ring = context.Ask<EquipMenuAnswer>(new EquipMenuQuestion(
                member,
                EquipKind.Ring,
                rings,
                RowOf(rings, oldRing)));

            // B at the ring window restarts the weapon window, unless there was none.
            if (ring.Choice == null)
            {
                if (weaponCount == 0)
                {
                    return true;
                }

                // Both arrays are rebuilt on the next pass, since the weapon choice may have
                // changed what is equipped.
                continue;
            }

            Apply(context, items, combatant, member, EquipKind.Ring, rings, ring.Choice.Value);
            return true;
        }
    }

    /// <summary>The stat preview window 35 shows while the cursor rests on an entry.</summary>
    public static EquipPreview GetEquipNewAttAndDef(
        BattleState state,
        ImmutableArray<ItemDefinition> items,
        int member,
        int item)
    {
        ArgumentNullException.ThrowIfNull(state);

        Combatant combatant = DerivedStats.CombatantAt(state, member);
        int currentAttack = combatant.Attack.Current;
        int currentDefense = combatant.Defense.Current;

        // Example: 0x80 (Unarmed) becomes 0, and 0x85 becomes 5.
        int itemId = item & ItemNothing;
        ItemDefinition definition = items[itemId];

        // An item that is neither weapon nor ring, or that the class cannot equip, leaves the totals alone.
        ItemTypeFlags kind = definition.Type & (ItemTypeFlags.Weapon | ItemTypeFlags.Ring);
        // A member with no class is treated as unable to equip anything.
        if (kind == 0 || combatant.Class is not int classIndex || !definition.IsEquippableBy(classIndex))
        {
            return new EquipPreview(currentAttack, currentDefense, false);
        }

        // The slot that would be taken: the equipped one when there is one, an empty one otherwise.
        int slot = -1;
        // The first equipped item of the same kind wins, even if several are equipped.
        for (int held = 0; held < Positions; held++)
        {
            if (combatant.Items[held].Equipped
                && combatant.Items[held].Item != ItemNothing
                && (items[combatant.Items[held].Item].Type & kind) != 0)
            {
                slot = held;
                break;
            }
        }

        if (slot < 0)
        {
            // The first unequipped slot may still hold an item; only the copy's slot is
            // overwritten.
            for (int held = 0; held < Positions; held++)
            {
                if (!combatant.Items[held].Equipped)
                {
                    slot = held;
                    break;
                }
            }
        }

        if (slot < 0)
        {
            // All four slots are equipped with the other kind, so slot 0 is borrowed.
            slot = 0;
        }

        // Equip then recompute then restore the slot, over a copy of the state.
        BattleState copy = BattleStateCopy.Clone(state);
        Combatant copied = copy.Combatants.Single(x => x.Index == member);
        ItemSlot saved = copied.Items[slot];

        // The previewed item goes in equipped, with every other flag cleared.
        copied.Items[slot] = new ItemSlot(itemId, Equipped: true, false, false, false);
        DerivedStats.UpdateCombatantStats(copy, member, items);

        int previewAttack = copied.Attack.Current;
        int previewDefense = copied.Defense.Current;

        copied.Items[slot] = saved;
        DerivedStats.UpdateCombatantStats(copy, member, items);

        return new EquipPreview(previewAttack, previewDefense, true);
    }

    // When nothing of the kind is equipped and every position holds an item, the first slot
    // is equipped before the window opens.
    private static void PrepareWindow(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        Combatant combatant,
        int oldSlot,
        int count)
    {
        // A count of four means the window holds no filler entry to rest on.
        if (oldSlot < 0 && count == Positions)
        {
            ItemMenuActions.EquipItemBySlot(context.State.Saved, items, combatant, 0);
        }
    }

    // The window row whose entry names the given inventory slot, or null when none does.
    private static int? RowOf(EquipEntry[] positions, int slot)
    {
        int row = Array.FindIndex(positions, e => e.Slot == slot);
        return row >= 0 ? row : null;
    }

    /// <summary>EquipItemByIndex..Part3: unequip what is in the old slot, then equip the new one.</summary>
    private static void Apply(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        Combatant combatant,
        int member,
        EquipKind kind,
        EquipEntry[] positions,
        DiamondChoice choice)
    {
        BattleState state = context.State.Saved;
        // Picking a filler entry gives NothingSlot, 4.
        int newSlot = positions[(int)choice].Slot;

        int oldSlot = ItemMenuActions.EquippedSlot(combatant, items, kind);
        int oldItem = oldSlot >= 0 ? combatant.Items[oldSlot].Item : -1;

        // An empty array is -1, never a position.
        if (oldItem != -1)
        {
            // 2 means the old item is cursed and stays on.
            int removed = ItemMenuActions.UnequipItemBySlotIfNotCursed(state, items, combatant, oldSlot);

            // A cursed item (returns 2) stops the whole exchange.
            if (removed == 2)
            {
                // Picking the cursed item's own slot ends without a message.
                if (oldSlot == newSlot)
                {
                    return;
                }

                FieldText.Say(context, CurseProhibitsExchange);
                return;
            }
        }

        int equipped = ItemMenuActions.EquipItemBySlot(state, items, combatant, newSlot);

        // 2 means the newly equipped item is cursed; the line names the member.
        if (equipped == 2)
        {
            FieldText.Say(context, IsCursed, [member]);
        }
    }

    /// <summary>
    /// EquipMenu_GetWeaponArray / EquipMenu_GetRingArray: three Nothings and the Unarmed,
    /// overwritten by the equippable items in inventory order.
    /// </summary>
    private static EquipEntry[] PositionsOf(
        BattleState state,
        ImmutableArray<ItemDefinition> items,
        int member,
        EquipKind kind)
    {
        var positions = new EquipEntry[Positions];
        for (int slot = 0; slot < 3; slot++)
        {
            positions[slot] = new EquipEntry(ItemNothing, NothingSlot);
        }

        positions[3] = new EquipEntry(ItemUnarmed, NothingSlot);

        int height = 0;
        foreach (EquipEntry entry in ItemMenuActions.EquippableItems(state, items, member, kind))
        {
            // Entries past the item count keep their filler. Example: two weapons fill positions 0
            // and 1, leaving Nothing at 2 and Unarmed at 3.
            positions[height++] = entry;
        }

        return positions;
    }

    /// <summary>Window 35's two numbers, and whether the item can be equipped.</summary>
    public sealed record EquipPreview(int Attack, int Defense, bool Equippable);
}
