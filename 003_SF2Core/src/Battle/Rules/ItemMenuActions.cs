using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Data;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// The battle's own item menu: giving an item to an adjacent combatant (trading when the
/// target is full), dropping an item, and equipping a weapon or a ring. Equipping works on the
/// raw slot words, so the "no equipment" and "Nothing" slots reach the words on either side of
/// the item block.
/// </summary>
public static class ItemMenuActions
{
    /// <summary>Four item slots per combatant (CombatantStats TermOffset $42-$49; WORKRAM constant).</summary>
    private const int SlotCount = 4;

    /// <summary>"Nothing" (ItemNothing, sf2enums.asm:53): no item.</summary>
    private const int ItemNothing = 127;

    /// <summary>Bit 7: the item is equipped (sf2enums.asm:55-58).</summary>
    private const int EquippedBit = 0x80;

    /// <summary>Bits 0-6: the item's index.</summary>
    private const int IndexMask = 0x7F;

    /// <summary>
    /// The slot reported when nothing of a kind is equipped; read as a slot, it is the prowess
    /// word before the item block.
    /// </summary>
    private const int NoEquipment = -1;

    /// <summary>The item slot of the "Nothing" row: one past the four item slots (the spell word).</summary>
    private const int NothingSlot = SlotCount;

    /// <summary>The "Nothing" row takes one of the four rows of the submenu window.</summary>
    private const int NothingEntryWindowSize = 4;

    /// <summary>
    /// The combatants that can be given an item from here (CalculateItemRanges, the one-tile
    /// 3-target Range1 region, battlecommands.asm:8493-8589).
    /// </summary>
    public static IReadOnlyList<int> GiveTargets(BattleState state, BattleData data, int actor)
    {
        var mover = BattlefieldGrid.CombatantAt(state, actor);
        var shapes = data.Spells.AreaShapes;
        // Shape 1 is read as the radius-1 ring, so with fewer than two shapes there is nothing to
        // build the give range from.
        if (shapes.Length < 2)
        {
            throw new NotSupportedException("the spell area shapes have no ring of radius 1 (SpellRange1)");
        }

        BattlefieldRanges.BuildGiveRange(state, BattlefieldGrid.IsEnemy(actor), shapes[1], mover.X, mover.Y);
        // ToArray copies the shared scratch target list, so the returned list does not change when
        // that scratch list is rebuilt.
        return state.Scratch.Targets.Select(t => (int)t).ToArray();
    }

    /// <summary>
    /// Give item <paramref name="slot"/> of <paramref name="actor"/> to <paramref name="target"/>.
    /// An equipped cursed item cannot be given.
    ///
    /// - the target has a free slot: the giver's slots close the gap and the item goes, unequipped,
    ///   into the target's first "Nothing" slot;
    /// - the target is full: <paramref name="tradeSlot"/> names the item taken in exchange (an
    ///   equipped cursed one cannot be traded), and both items arrive unequipped.
    /// </summary>
    public static GiveResult Give(BattleState state, BattleData data, int actor, int slot, int target, int? tradeSlot)
    {
        var items = data.Items;
        var giver = BattlefieldGrid.CombatantAt(state, actor);
        // RequireItem rejects a slot outside 0-3 or a "Nothing" slot before the curse check reads
        // the item table.
        var given = RequireItem(giver, slot, "give");
        if (given.Equipped && items[given.Item].IsCursed)
        {
            throw new ArgumentException($"the equipped item in slot {slot} is cursed and cannot be given");
        }

        if (!GiveTargets(state, data, actor).Contains(target))
        {
            throw new ArgumentException($"combatant {target} is not next to combatant {actor}");
        }

        var receiver = BattlefieldGrid.CombatantAt(state, target);
        // Any count below four means at least one "Nothing" slot, so the AddItem below always
        // finds room. For example, three items leave one free slot.
        var inSlots = receiver.Items.Count(i => i.Item != ItemNothing);
        if (inSlots < SlotCount)
        {
            if (tradeSlot != null)
            {
                throw new ArgumentException($"combatant {target} has room: there is nothing to trade");
            }

            // given was read before removal, which shifts the giver's later slots down one.
            RemoveItemBySlot(state, items, actor, slot);
            AddItem(receiver, given);
            return new GiveResult(given.Item, null);
        }

        if (tradeSlot == null)
        {
            throw new ArgumentException($"combatant {target} holds four items: name the one to take in exchange");
        }

        var taken = RequireItem(receiver, tradeSlot.Value, "trade for");
        if (taken.Equipped && items[taken.Item].IsCursed)
        {
            throw new ArgumentException(
                $"the equipped item in slot {tradeSlot.Value} of combatant {target} is cursed and cannot be traded");
        }

        // Both removals come before either add. Each removal turns that side's last slot to
        // "Nothing", which lets both AddItem calls succeed even on full inventories.
        RemoveItemBySlot(state, items, actor, slot);
        RemoveItemBySlot(state, items, target, tradeSlot.Value);
        // The receiver, full before, gets the given item in slot 3. The giver's first free slot
        // may be earlier if it held fewer than four items.
        AddItem(giver, taken);
        AddItem(receiver, given);
        return new GiveResult(given.Item, taken.Item);
    }

    /// <summary>
    /// Drop item <paramref name="slot"/> of <paramref name="actor"/>. An equipped cursed item and
    /// an unsellable item cannot be dropped. A rare item goes into the deals stock; returns
    /// whether it did.
    /// </summary>
    public static bool Drop(BattleState state, ImmutableArray<ItemDefinition> items, int actor, int slot)
    {
        var combatant = BattlefieldGrid.CombatantAt(state, actor);
        var dropped = RequireItem(combatant, slot, "drop");
        var definition = items[dropped.Item];
        if (dropped.Equipped && definition.IsCursed)
        {
            throw new ArgumentException($"the equipped item in slot {slot} is cursed and cannot be dropped");
        }

        // Unsellable items are refused whether or not they are equipped. The curse check runs
        // first, so a cursed equipped item reports the curse.
        if ((definition.Type & ItemTypeFlags.Unsellable) != 0)
        {
            throw new ArgumentException($"item {dropped.Item} cannot be discarded");
        }

        // The item is removed before the rare check, so a drop that is not rare is simply gone.
        RemoveItemBySlot(state, items, actor, slot);
        bool rare = (definition.Type & ItemTypeFlags.Rare) != 0;
        if (rare)
        {
            // A full count of fifteen adds nothing, yet the method still returns true.
            ItemsAndRewards.AddItemToDeals(state, dropped.Item);
        }

        return rare;
    }

    /// <summary>
    /// The rows of the equip list: every held item of the given kind that the actor's class can
    /// equip, with its slot.
    /// </summary>
    public static IReadOnlyList<EquipEntry> EquippableItems(
        BattleState state,
        ImmutableArray<ItemDefinition> items,
        int actor,
        EquipKind kind)
    {
        var combatant = BattlefieldGrid.CombatantAt(state, actor);
        if (combatant.Class is not int classIndex)
        {
            throw new NotSupportedException($"combatant {actor} has no class: only allies equip from the menu");
        }

        // Class rights are a 32-bit mask here, so indexes from 32 up are refused rather than
        // tested.
        if (classIndex >= 32)
        {
            throw new NotSupportedException(
                $"class {classIndex}: the vanilla class bit mask is a long word (itemstats.asm:640-642)");
        }

        // Any kind other than Weapon is treated as a ring.
        var type = kind == EquipKind.Weapon ? ItemTypeFlags.Weapon : ItemTypeFlags.Ring;
        var entries = new List<EquipEntry>();
        for (int i = 0; i < SlotCount; i++)
        {
            int item = combatant.Items[i].Item;
            // Empty slots are skipped before the item table is indexed.
            if (item == ItemNothing)
            {
                continue;
            }

            var definition = items[item];
            if ((definition.Type & type) != 0 && definition.IsEquippableBy(classIndex))
            {
                // Entries keep their real slot, so skipped items do not shift the slot numbers.
                entries.Add(new EquipEntry(item, i));
            }
        }

        return entries;
    }

    /// <summary>The "Nothing" row is offered while the list leaves a window row free.</summary>
    public static bool HasNothingEntry(int equippableCount) => equippableCount < NothingEntryWindowSize;

    /// <summary>The slot of the equipped item of the given kind, or <see cref="NoEquipment"/>.</summary>
    public static int EquippedSlot(Combatant c, ImmutableArray<ItemDefinition> items, EquipKind kind)
    {
        var type = kind == EquipKind.Weapon ? ItemTypeFlags.Weapon : ItemTypeFlags.Ring;
        // The first equipped item of the kind wins. Later equipped items of the same kind are not
        // reported.
        for (int i = 0; i < SlotCount; i++)
        {
            var item = c.Items[i];
            if (item.Equipped && item.Item != ItemNothing && (items[item.Item].Type & type) != 0)
            {
                return i;
            }
        }

        // -1 is not an item slot: passed to the equip routines, it reads the prowess word.
        return NoEquipment;
    }

    /// <summary>
    /// Equip the item in <paramref name="slot"/>, or pick the "Nothing" row when
    /// <paramref name="slot"/> is null, replacing the equipped item of the same kind.
    /// </summary>
    public static EquipResult Equip(
        BattleState state,
        ImmutableArray<ItemDefinition> items,
        int actor,
        EquipKind kind,
        int? slot)
    {
        var entries = EquippableItems(state, items, actor, kind);
        // With nothing of the kind to equip, the menu is refused outright, even though a "Nothing"
        // row would otherwise be offered.
        if (entries.Count == 0)
        {
            throw new ArgumentException($"combatant {actor} holds nothing it can equip as a {kind}");
        }

        int newSlot;
        if (slot is int chosen)
        {
            // The chosen slot must be in the list, so an item of the other kind, or one the class
            // cannot equip, is refused here.
            if (!entries.Any(e => e.Slot == chosen))
            {
                throw new ArgumentException($"item slot {chosen} is not in the {kind} list of combatant {actor}");
            }

            newSlot = chosen;
        }
        else
        {
            // For example, three equippable weapons leave the fourth window row for "Nothing",
            // while four fill the window.
            if (!HasNothingEntry(entries.Count))
            {
                throw new ArgumentException($"the {kind} list of combatant {actor} is full: there is no Nothing entry");
            }

            // Slot 4 is not an item slot: RawSlot maps it to the second spell word.
            newSlot = NothingSlot;
        }

        var combatant = BattlefieldGrid.CombatantAt(state, actor);
        // With nothing of the kind equipped this is -1, and the unequip step then works on the
        // prowess word.
        int oldSlot = EquippedSlot(combatant, items, kind);
        return EquipNewItemInBattle(state, items, combatant, oldSlot, newSlot);
    }

    /// <summary>
    /// Take off the old item unless it is cursed, then put on the new one.
    /// </summary>
    private static EquipResult EquipNewItemInBattle(
        BattleState state,
        ImmutableArray<ItemDefinition> items,
        Combatant c,
        int oldSlot,
        int newSlot)
    {
        // EquippedSlot never returns NothingSlot, so when called from Equip the unequip step
        // always runs.
        if (oldSlot != NothingSlot)
        {
            int unequipped = UnequipItemBySlotIfNotCursed(state, items, c, oldSlot);
            if (unequipped == 2)
            {
                // A cursed item stays on. Choosing the same cursed slot reports no change, and any
                // other choice reports that it could not be removed.
                return oldSlot == newSlot ? EquipResult.Unchanged : EquipResult.BlockedByCurse;
            }
        }

        // Reached only when the old word held nothing, was not equipped, or came off.
        int equipped = EquipItemBySlot(state, items, c, newSlot);
        if (equipped == 2)
        {
            return EquipResult.EquippedCursed;
        }

        // Code 1 (the class cannot equip it) and code 3 (empty word) both mean nothing got
        // equipped.
        return equipped is 1 or 3 ? EquipResult.NothingEquipped : EquipResult.Equipped;
    }

    /// <summary>
    /// Set the equipped bit of a slot word: 0 equipped, 1 not equippable, 2 equipped and cursed,
    /// 3 nothing there.
    /// </summary>
    internal static int EquipItemBySlot(BattleState state, ImmutableArray<ItemDefinition> items, Combatant c, int slot)
    {
        var raw = RawSlot.Read(c, slot);
        int result;
        if (raw.Index == ItemNothing)
        {
            result = 3;
        }
        else
        {
            // Code 2 still sets the bit: a cursed item is put on, then reported as cursed.
            result = IsItemEquippableAndCursed(c, items, raw.Index);
            if (result != 1)
            {
                RawSlot.SetEquipped(c, slot, true);
            }
        }

        // Stats are recomputed on every call, including when nothing changed.
        DerivedStats.UpdateCombatantStats(state, c.Index, items);
        return result;
    }

    /// <summary>
    /// Clear the equipped bit of a slot word: 0 unequipped, 1 not equipped, 2 cursed (kept),
    /// 3 nothing there.
    /// </summary>
    internal static int UnequipItemBySlotIfNotCursed(
        BattleState state,
        ImmutableArray<ItemDefinition> items,
        Combatant c,
        int slot)
    {
        var raw = RawSlot.Read(c, slot);
        int result;
        if (raw.Index == ItemNothing)
        {
            // The order of checks matters: empty beats unequipped, and only an equipped item is
            // tested for a curse.
            result = 3;
        }
        else if (!raw.Equipped)
        {
            result = 1;
        }
        else
        {
            result = items[raw.Index].IsCursed ? 2 : 0;
        }

        // Only code 0 clears the bit. A cursed equipped item keeps it.
        if (result == 0)
        {
            RawSlot.SetEquipped(c, slot, false);
        }

        DerivedStats.UpdateCombatantStats(state, c.Index, items);
        return result;
    }

    /// <summary>0 equippable, 1 not equippable by the class, 2 equippable and cursed.</summary>
    private static int IsItemEquippableAndCursed(Combatant c, ImmutableArray<ItemDefinition> items, int item)
    {
        if (c.Class is not int classIndex)
        {
            throw new NotSupportedException($"combatant {c.Index} has no class: only allies equip from the menu");
        }

        var definition = items[item];
        // Unlike EquippableItems, a class index of 32 or more answers 1 here instead of throwing.
        if (classIndex >= 32 || !definition.IsEquippableBy(classIndex))
        {
            return 1;
        }

        return definition.IsCursed ? 2 : 0;
    }

    private static ItemSlot RequireItem(Combatant c, int slot, string verb)
    {
        // Only slots 0-3 are accepted. The extra words RawSlot can reach are refused.
        if (slot < 0 || slot >= SlotCount)
        {
            throw new ArgumentException($"item slot {slot} is not one of the {SlotCount} slots of combatant {c.Index}");
        }

        var item = c.Items[slot];
        if (item.Item == ItemNothing)
        {
            throw new ArgumentException($"item slot {slot} of combatant {c.Index} is empty: nothing to {verb}");
        }

        return item;
    }

    private static void RemoveItemBySlot(BattleState state, ImmutableArray<ItemDefinition> items, int index, int slot) =>
        ItemsAndRewards.RemoveItemBySlot(state, index, slot, items);

    /// <summary>Put an item, unequipped, into the first "Nothing" slot.</summary>
    internal static bool AddItem(Combatant c, ItemSlot item)
    {
        for (int i = 0; i < SlotCount; i++)
        {
            if (c.Items[i].Item == ItemNothing)
            {
                // The item arrives unequipped with its other two flags cleared, but a broken item
                // stays broken.
                c.Items[i] = new ItemSlot(item.Item, false, false, false, item.Broken);
                return true;
            }
        }

        // False only when all four slots hold items.
        return false;
    }

    /// <summary>
    /// A slot word as the equip routines see it: the item slots, the prowess word before them
    /// (<see cref="NoEquipment"/>) and the spell word after them (<see cref="NothingSlot"/>).
    /// </summary>
    private readonly record struct RawSlot(int Index, bool Equipped)
    {
        /// <summary>
        /// Slot -1 and slot 4 read the words on either side of the item block. Any other slot
        /// outside 0-3 throws.
        /// </summary>
        public static RawSlot Read(Combatant c, int slot) => slot switch
        {
            >= 0 and < SlotCount => new RawSlot(c.Items[slot].Item, c.Items[slot].Equipped),
            NoEquipment => Of(c.Prowess.Current),
            NothingSlot => Of(SpellByte(c.Spells[1])),
            _ => throw new NotSupportedException(
                $"item slot {slot} is outside the words the ROM can reach next to the item block"),
        };

        public static void SetEquipped(Combatant c, int slot, bool on)
        {
            switch (slot)
            {
                case >= 0 and < SlotCount:
                    // with keeps the item index and its other flags, so only the equipped flag
                    // changes.
                    c.Items[slot] = c.Items[slot] with { Equipped = on };
                    return;
                case NoEquipment:
                    // Bit 7 of the current prowess value is toggled as the equipped flag of slot
                    // -1.
                    c.Prowess = c.Prowess with
                    {
                        Current = on ? c.Prowess.Current | EquippedBit : c.Prowess.Current & ~EquippedBit,
                    };
                    return;
                case NothingSlot:
                {
                    // The spell slot is packed into one byte (spell in bits 0-5, level minus one
                    // in bits 6-7), the bit is changed, and the byte is unpacked again.
                    int value = SpellByte(c.Spells[1]);
                    value = on ? value | EquippedBit : value & ~EquippedBit;
                    // Example: spell 3 at level 2 packs to 67. With bit 7 set that is 195, which
                    // unpacks to spell 3 at level 4.
                    c.Spells[1] = new SpellSlot(value & 0x3F, (value >> 6) + 1);
                    return;
                }
                default:
                    throw new NotSupportedException(
                        $"item slot {slot} is outside the words the ROM can reach next to the item block");
            }
        }

        /// <summary>
        /// Example: 0x85 reads as index 5, equipped.
        /// </summary>
        private static RawSlot Of(int low) => new(low & IndexMask, (low & EquippedBit) != 0);

        /// <summary>
        /// Example: spell 3 at level 1 packs to 3, and at level 2 to 67, which Read sees as index
        /// 67, not equipped.
        /// </summary>
        private static int SpellByte(SpellSlot s) => s.Spell | ((s.Level - 1) << 6);
    }
}

/// <summary>
/// What a give left behind: the item that changed hands out of the giver, and the item that
/// came back in exchange when the target was full.
/// </summary>
public sealed record GiveResult(int GivenItem, int? TakenItem);
