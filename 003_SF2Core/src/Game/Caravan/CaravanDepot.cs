/*
 * Runs the caravan's depot submenu. Depot loops on a four-way diamond menu and hands each choice
 * to Look, Deposit, Derive or Drop, returning when the menu answers with no choice. Each submenu
 * is its own loop that re-reads the stored list from the saved state on every pass, so a change
 * made in one pass shows in the next. A submenu ends with a portrait line when the store is empty
 * or full, or with the changed-your-mind line when a list is backed out of. Items are int values
 * whose low seven bits index the item definitions, and SellPriceLine closes every description that
 * Look gives.
 */
using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Services;
using SF2.Core.Game.Rules;

namespace SF2.Core.Game.Caravan;

/// <summary>
/// The caravan's item store.
/// ・<c>caravanDepotSubmenu_Look</c> reading about the stored items<br />
/// ・<c>caravanDepotSubmenu_Deposit</c> putting one of the party's items into store<br />
/// ・<c>caravanDepotSubmenu_Derive</c> taking one of the stored items<br />
/// ・<c>caravanDepotSubmenu_Drop</c> throwing away a stored item
/// </summary>
public static class CaravanDepot
{
    /// <summary>
    /// The sell price line: unsellable items say so, everything else is quoted at three
    /// quarters of its price.
    /// </summary>
    private const int SellPriceMultiplier = 3;

    /// <summary>
    /// With the multiplier, the quote is price * 3 shifted right by 2, so fractions are dropped: a
    /// price of 100 gives 300 &gt;&gt;&gt; 2 = 75, and a price of 5 gives 15 &gt;&gt;&gt; 2 = 3.
    /// </summary>
    private const int SellPriceShift = 2;

    private const int EquipmentTypeWeapon = 1;
    /// <summary>
    /// Derive counts a member's non-empty slots and, at this count, treats their hands as full and
    /// swaps instead of adding.
    /// </summary>
    private const int ItemSlots = 4;

    /// <summary>
    /// Item values that Look checks before building the ally list; for these one fixed line
    /// replaces the per-member list.
    /// </summary>
    private static readonly int[] EquippedByEverybody = { 19, 20, 21, 22 };

    /// <summary>The depot's own menu, until the player backs out of it.</summary>
    public static void Depot(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        ServiceTables tables)
    {
        // Only a null choice from the diamond menu leaves this loop; each submenu returns here
        // when it ends.
        for (; ; )
        {
            var selection = context.Ask(new DiamondMenuQuestion(DiamondMenu.Depot));

            if (selection.Choice is not { } choice)
                return;

            switch (choice)
            {
                case DiamondChoice.Up:
                    Look(context, items, tables);
                    break;
                case DiamondChoice.Left:
                    Deposit(context, items);
                    break;
                case DiamondChoice.Right:
                    Derive(context, items);
                    break;
                case DiamondChoice.Down:
                    Drop(context, items);
                    break;
                default:
                    // The diamond menu answers one of four directions, so any other value is
                    // treated as a caller error rather than ignored.
                    throw new ArgumentOutOfRangeException(
                        nameof(context),
                        choice,
                        "not one of the depot menu's four entries");
            }
        }
    }

    /// <summary>
    /// Describing one stored item after another: what kind it is, who can use it and its price.
    /// </summary>
    /// <remarks>
    /// <paramref name="tables"/> are read for the special caravan items' own descriptions.
    /// </remarks>
    public static void Look(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        ServiceTables tables)
    {
        // Each pass describes one item and goes back to the list; only an empty store or backing
        // out of the list ends it.
        for (; ; )
        {
            // Read fresh on every pass, so the shop screen always lists the current store.
            var stored = CaravanList.StoredItems(context.State.Saved);
            if (stored.Count == 0)
            {
                CaravanList.SayWithPortrait(context, 82);
                return;
            }

            CaravanList.SayWithPortrait(context, 89);
            var listing = context.Ask(new ShopScreenQuestion(stored));

            // A null position means the player backed out of the shop screen.
            if (listing.Position is not { } position)
            {
                ChangedYourMind(context);
                return;
            }

            int item = stored[position];
            // Special items are matched on the masked index, so a value with the high bit set
            // still finds its entry; their text is LineCount consecutive messages from
            // FirstMessageIndex, e.g. FirstMessageIndex 200 and LineCount 3 say 200, 201 and 202,
            // then the price, with no kind or ally lines.
            var special = tables.SpecialCaravanDescriptions
                .FirstOrDefault(description => description.Item == (item & 0x7F));
            if (special is not null)
            {
                for (int line = 0; line < special.LineCount; line++)
                    CaravanList.SayInline(context, special.FirstMessageIndex + line);
                SellPriceLine(context, items, item);

                continue;
            }

            // Masking with 0x7F keeps the low seven bits, so the value 0x85 reads definition 5.
            var definition = items[item & 0x7F];
            int equipmentType = EquipmentType(definition);

            // The kind line is picked from weapon, ring or neither.
            if (equipmentType == 0)
                CaravanList.SayInline(context, 92);
            else if (equipmentType == EquipmentTypeWeapon)
                CaravanList.SayInline(context, 90);
            else
                CaravanList.SayInline(context, 91);

            // The use-spell line depends on whether the definition has a use spell.
            CaravanList.SayInline(context,
                definition.UseSpell.IsNothing ? 94 : 93);
            // Items that are neither weapon nor ring stop after the kind and spell lines and go
            // straight to the price.
            if (equipmentType == 0)
            {
                SellPriceLine(context, items, item);

                continue;
            }

            if (EquippedByEverybody.Contains(item))
            {
                CaravanList.SayInline(context, 95);
                SellPriceLine(context, items, item);

                continue;
            }

            // Other weapons and rings get a header line naming the item, then the allies who can
            // equip it.
            CaravanList.SayInline(context, 96, [item]);
            var members = CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.All);
            // With no members there is nobody to list, so the price follows the header at once.
            if (members.Count == 0)
            {
                SellPriceLine(context, items, item);

                continue;
            }

            // Counts allies whose class can equip the item. The count also places the extra 99
            // line, said once after the first ally listed and once after the fourth, so seven
            // qualifying allies still give only two of them.
            int qualifying = 0;
            foreach (int ally in members)
            {
                // An ally with no class cannot be checked against the item, so the look stops with
                // an exception instead of skipping that ally.
                int classIndex = context.State.Saved.Combatants[ally].Class ?? throw new NotSupportedException(
                        $"caravanDepotSubmenu_Look: ally {ally} of the force has no class, so the ROM's class bit mask has nothing to read");
                if (!IsWeaponOrRingEquippable(definition, classIndex)) continue;

                CaravanList.SayInline(context, 98, [ally]);

                qualifying++;
                if (qualifying == 1) CaravanList.SayInline(context, 99);
                if (qualifying == 4)
                    CaravanList.SayInline(context, 99);
            }
            // The closing line depends on whether any ally qualified.
            CaravanList.SayInline(context, qualifying == 0 ? 97 : 100);
            SellPriceLine(context, items, item);
        }
    }

    /// <summary>
    /// Putting one of the party's items into the store while it has room.
    /// </summary>
    public static void Deposit(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items)
    {
        // Repeats until the store is full or the player backs out, so several items can be stored
        // in one visit.
        for (; ; )
        {
            var stored = CaravanList.StoredItems(context.State.Saved);
            // Sixty-four stored items is the limit; at that count the full line is said before any
            // member is asked for.
            if (!(stored.Count < 64))
            {
                CaravanList.SayWithPortrait(context, 81);
                return;
            }

            var members = CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.All);
            CaravanList.SayWithPortrait(context, 83);
            // The items page answers a member and a slot together; a null member means backing
            // out.
            var depositee = context
                .Ask(new MembersListQuestion(MembersListPage.Items, members, ItemAction.Give));
            if (depositee.Member is not { } member)
            {
                ChangedYourMind(context);
                return;
            }

            // A member without a slot is a caller error, not a player choice, so it throws.
            if (depositee.ItemSlot is not { } slot)
                throw new ArgumentException("the depot's item screen answered without an item slot", nameof(context));
            int item = CaravanList.ItemEntry(context.State.Saved, member, slot);

            // An equipped cursed item is refused and the loop asks again without changing
            // anything.
            if (CaravanList.IsItemInSlotEquippedAndCursed(context, items, member, slot))
                continue;

            // The item value is read before the drop so it can still be stored and named in the
            // message.
            CaravanList.AddItemToCaravan(context.State.Saved, item);
            Inventory.DropItemBySlot(context.State.Saved, member, slot, items);

            CaravanList.SayWithPortrait(context, 87, [member, item]);
        }
    }

    /// <summary>
    /// Taking one of the stored items and giving it to a member, swapping when their hands are full.
    /// </summary>
    public static void Derive(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items)
    {
        // Repeats until the store is empty or the player backs out of the stored list.
        for (; ; )
        {
            var stored = CaravanList.StoredItems(context.State.Saved);
            if (stored.Count == 0)
            {
                CaravanList.SayWithPortrait(context, 82);
                return;
            }

            CaravanList.SayWithPortrait(context, 86);
            var listing = context.Ask(new ShopScreenQuestion(stored));
            if (listing.Position is not { } position)
            {
                ChangedYourMind(context);
                return;
            }

            // The position is kept because RemoveItemFromCaravan takes a list position, not an
            // item value.
            int item = stored[position];

            var members = CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.All);
            CaravanList.SayWithPortrait(context, 84, [item]);
            // A null member goes back to the stored list instead of leaving the submenu.
            var taker = context.Ask(new MembersListQuestion(MembersListPage.Items, members, ItemAction.Receive, item));
            if (taker.Member is not { } member)
                continue;

            // Slots holding 127 are empty, so this counts what the member carries; when it reaches
            // the slot count, the answer must also name the slot to swap out.
            int held = context.State.Saved.Combatants[member].Items.Count(slot => slot.Item != 127);
            if (held == ItemSlots)
            {
                if (taker.ItemSlot is not { } slot)
                    throw new ArgumentException("caravanDepotSubmenu_Derive: the exchange's item screen answered without an item slot", nameof(context));
                int replacement = CaravanList.ItemEntry(context.State.Saved, member, slot);

                // A cursed equipped item in the chosen slot cancels the swap, and the loop shows
                // the stored list again.
                if (CaravanList.IsItemInSlotEquippedAndCursed(context, items, member, slot)) continue;

                // Both the member's slot and the stored position are freed before either item is
                // added back, so the swap leaves the store's count unchanged and the member at
                // four items.
                Inventory.RemoveItemBySlot(context.State.Saved, member, slot, items);
                CaravanList.RemoveItemFromCaravan(context.State.Saved, position);
                Inventory.AddItem(context.State.Saved, member, item);
                CaravanList.AddItemToCaravan(context.State.Saved, replacement);

                CaravanList.SayWithPortrait(context, 41, [item, member, replacement]);
                continue;
            }

            // With room in hand, the item is added to the member and then taken out of the store
            // at the picked position.
            Inventory.AddItem(context.State.Saved, member, item);
            CaravanList.RemoveItemFromCaravan(context.State.Saved, position);
            CaravanList.SayWithPortrait(context, 88, [member, item]);
        }
    }

    /// <summary>
    /// Throwing away one of the stored items; unsellable ones cannot be chosen.
    /// </summary>
    public static void Drop(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items)
    {
        // Repeats until the store is empty or the player backs out of the list.
        for (; ; )
        {
            var stored = CaravanList.StoredItems(context.State.Saved);
            if (stored.Count == 0)
            {
                CaravanList.SayWithPortrait(context, 82);
                return;
            }

            CaravanList.SayWithPortrait(context, 85);
            var listing = context.Ask(new ShopScreenQuestion(stored));
            // Backing out of the list leaves both position and item at -1.
            int position = listing.Position ?? -1;
            int item = position < 0
                ? -1
                : stored[position];

            if (CaravanList.IsItemUnsellable(context, items, item))
                continue;

            // The back-out check comes after the unsellable check.
            if (listing.Position is null)
            {
                ChangedYourMind(context);
                return;
            }

            CaravanList.SayInline(context, 44, [item]);
            // A no answer says the changed-your-mind line but stays in the drop loop.
            if (!context.Ask(new YesNoQuestion()).Yes)
            {
                ChangedYourMind(context);
                continue;
            }

            // Removal is by list position; a thrown-away item with the Rare flag is also added to
            // the deals list.
            CaravanList.RemoveItemFromCaravan(context.State.Saved, position);
            if (items[item & 0x7F].Type.HasFlag(ItemTypeFlags.Rare))
                Inventory.AddItemToDeals(context.State.Saved, item);

            CaravanList.SayWithPortrait(context, 42, [item]);
        }
    }

    /// <summary>1 for a weapon, -1 for a ring, 0 for anything else.</summary>
    private static int EquipmentType(ItemDefinition definition)
    {
        if (definition.IsWeapon) return EquipmentTypeWeapon;
        return definition.IsRing ? -1 : 0;
    }

    /// <summary>
    /// True only for weapons and rings; a class index of 32 or more returns false before
    /// IsEquippableBy is asked, e.g. class 40 never reaches it.
    /// </summary>
    private static bool IsWeaponOrRingEquippable(ItemDefinition definition, int classIndex) =>
        (definition.IsWeapon || definition.IsRing) && classIndex < 32 && definition.IsEquippableBy(classIndex);

    private static void SellPriceLine(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        int item)
    {
        // Reads the definition through the same 0x7F mask as the callers; unsellable items get
        // their own line in place of a quote.
        var definition = items[item & 0x7F];
        if (definition.Type.HasFlag(ItemTypeFlags.Unsellable))
            CaravanList.SayInline(context, 102);
        else
            CaravanList.SayInline(context, 101, null, (uint)(definition.Price * SellPriceMultiplier >>> SellPriceShift));
    }

    /// <summary>
    /// Message 4 is the line said whenever a list or a yes/no question is backed out of.
    /// </summary>
    private static void ChangedYourMind(ServiceContext context) => CaravanList.SayInline(context, 4);
}
