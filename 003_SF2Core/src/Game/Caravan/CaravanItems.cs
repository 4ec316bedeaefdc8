/*
 * Runs the caravan menu and its item submenu. Menu dispatches to joining, the depot, the item
 * submenu and purging, and Item dispatches to Use, Give, Equip and Drop. Each of those loops on
 * the party's members list until the player backs out. The public overloads wrap an optional list
 * of recorded rng states in one EffectSeeds, which is passed down through Menu, Item and Use, so
 * each field item effect in that call takes the next state in order. Give and Drop capture
 * context.State.Saved once and make every lookup and change through it, and item values index the
 * definitions after masking with 127.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Services;
using SF2.Core.Game.Rules;

namespace SF2.Core.Game.Caravan;

/// <summary>
/// The caravan's menu and its item submenu.
/// ・<c>caravanMenu_Item_Use</c> through <c>FieldItemEffects</c><br />
/// ・<c>caravanMenu_Item_Give</c>, an exchange when the recipient's hands are full<br />
/// ・<c>caravanItemSubmenu_Equip</c> through the equip windows<br />
/// ・<c>caravanItemSubmenu_Drop</c>.
/// </summary>
public static class CaravanItems
{
    /// <summary>
    /// An item value of 127 marks an empty slot in a member's items.
    /// </summary>
    private const int ItemNothing = 127;
    private const int ItemSlots = 4;
    private const int ReadyForBattle = 2;
    /// <summary>
    /// The constants from here on are message indices passed to the Say calls, named after the
    /// lines they pick.
    /// </summary>
    private const int UseWhoseItem = 24;
    private const int UseTheItemOnWhom = 25;
    private const int NotUsable = 26;
    private const int UseAnotherItem = 27;
    private const int PassWhoseItem = 28;
    private const int PassTheItemToWhom = 29;
    private const int PassAnotherItem = 32;
    private const int WhoWillYouEquip = 33;
    private const int EquipAnotherItem = 35;
    private const int DiscardWhoseItem = 36;
    private const int DiscardAnotherItem = 38;
    private const int ItemBelongsToNow = 40;
    private const int NowHasItemInHand = 48;
    /// <summary>
    /// Masks an item value down to its index into the definitions, e.g. 0x85 &amp; 127 = 5.
    /// </summary>
    private const int ItemIndexMask = 127;

    /// <summary>The caravan's menu, until the player backs out of it.
    /// <para><paramref name="effectSeeds"/>, when given, are the rng states each field item effect
    /// is run with, in order.</para></summary>
    public static void Menu(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        ServiceTables tables,
        BattleData data,
        IReadOnlyList<RngState>? effectSeeds = null)
    {
        // Each public call wraps the list in a new EffectSeeds, so counting starts again from the
        // first seed every time Menu is entered.
        Menu(context, items, tables, data, new EffectSeeds(effectSeeds));
    }

    private static void Menu(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        ServiceTables tables,
        BattleData data,
        EffectSeeds seeds)
    {
        // Message 2 is said once on entry; message 10 is said only after the loop ends.
        CaravanList.SayWithPortrait(context, 2);
        for (; ; )
        {
            var selection = context.Ask(new DiamondMenuQuestion(DiamondMenu.Caravan));
            // Backing out of the diamond menu breaks the loop, so the closing line is still said.
            if (selection.Choice is not { } choice)
                break;

            switch (choice)
            {
                case DiamondChoice.Up:
                    CaravanParty.Join(context);
                    break;
                case DiamondChoice.Left:
                    CaravanDepot.Depot(context, items, tables);
                    break;
                case DiamondChoice.Right:
                    // The same seeds object goes to the item submenu, so effects run across
                    // several visits to it keep drawing seeds in order.
                    Item(context, items, tables, data, seeds);
                    break;
                case DiamondChoice.Down:
                    CaravanParty.Purge(context);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(context),
                        choice,
                        "not one of the caravan menu's four entries");
            }
        }
        CaravanList.SayWithPortrait(context, 10);
    }

    /// <summary>
    /// On one of the party's items — use, give, equip or throw away.
    /// </summary>
    public static void Item(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        ServiceTables tables,
        BattleData data,
        IReadOnlyList<RngState>? effectSeeds = null)
    {
        // A direct call to Item counts seeds from the start of its own list.
        Item(context, items, tables, data, new EffectSeeds(effectSeeds));
    }

    private static void Item(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        ServiceTables tables,
        BattleData data,
        EffectSeeds seeds)
    {
        for (; ; )
        {
            var selection = context.Ask(new DiamondMenuQuestion(DiamondMenu.Item));
            if (selection.Choice is not { } choice)
                return;

            switch (choice)
            {
                case DiamondChoice.Up:
                    Use(context, items, tables, data, seeds);
                    break;
                case DiamondChoice.Left:
                    Give(context, items);
                    break;
                case DiamondChoice.Right:
                    Equip(context, items);
                    break;
                case DiamondChoice.Down:
                    Drop(context, items);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(context),
                        choice,
                        "not one of the item menu's four entries");
            }
        }
    }

    /// <summary>
    /// Using an item on one of the party.
    /// </summary>
    public static void Use(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        ServiceTables tables,
        BattleData data,
        IReadOnlyList<RngState>? effectSeeds = null)
    {
        Use(context, items, tables, data, new EffectSeeds(effectSeeds));
    }

    private static void Use(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        ServiceTables tables,
        BattleData data,
        EffectSeeds seeds)
    {
        // The prompt is said once; after each use or refusal the loop says UseAnotherItem instead
        // and asks for an owner again.
        CaravanList.SayWithPortrait(context, UseWhoseItem);
        MembersListAnswer owner;
        int member;
        int slot;
        do
        {
            owner = context.Ask(new MembersListQuestion(MembersListPage.Items,
                    CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.All), ItemAction.Give));
            // Backing out of the owner list is the only way out of Use.
            if (owner.Member is not { } someone)
            {
                CaravanList.SayInline(context, 4);
                return;
            }
            member = someone;
            slot = RequireSlot(owner, "caravanItemSubmenu_Use");

            int item = CaravanList.ItemEntry(context.State.Saved, member, slot);
            // An item not usable on the field is refused before any target is asked for, and stays
            // in its slot.
            if (!FieldItemEffects.IsItemUsableOnField(tables, item))
            {
                CaravanList.SayWithPortrait(context, NotUsable, [item]);
                CaravanList.SayWithPortrait(context, UseAnotherItem);
                continue;
            }
            CaravanList.SayWithPortrait(context, UseTheItemOnWhom, [item]);

            // The members page with no item action is used only to pick the target.
            var use = context.Ask(new MembersListQuestion(MembersListPage.Members, CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.All), ItemAction.None));
            // Backing out of the target list leaves the item in place and goes back to the owner
            // list.
            if (use.Member is not { } recipient)
            {
                CaravanList.SayInline(context, 4);
            }
            else
            {
                // The recorded state is set just before the effect runs, so the effect draws from
                // it; without seeds the current rng is used as it stands.
                if (seeds.Take() is { } seed)
                    context.State.Saved.Rng = seed;

                FieldItemEffects.Use(context, data, recipient, item);
                // The item is removed from its owner after the effect, and only when a target was
                // chosen.
                Inventory.RemoveItemBySlot(context.State.Saved, member, slot, items);
            }
            CaravanList.SayWithPortrait(context, UseAnotherItem);
        } while (true);
    }

    /// <summary>
    /// Passing one of the party's items to another member (an exchange when their hands are full).
    /// </summary>
    public static void Give(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items)
    {
        // Captured once; every member list, item read and inventory change in the loop goes
        // through this reference.
        var previousOwnership = context.State.Saved;
        CaravanList.SayWithPortrait(context, PassWhoseItem);
        MembersListAnswer owner;
        int member;
        int slot, item;
        MembersListAnswer recipient;
        do
        {
            owner = context.Ask(new MembersListQuestion(MembersListPage.Items,
                    CaravanList.Members(previousOwnership, CaravanList.MemberGroup.All), ItemAction.Give));
            if (owner.Member is not { } that)
            {
                CaravanList.SayInline(context, 4);
                return;
            }
            member = that;
            slot = RequireSlot(owner, "caravanItemSubmenu_Give");

            item = CaravanList.ItemEntry(previousOwnership, member, slot);
            // An equipped cursed item cannot be passed on, so the loop asks for another owner.
            if (CaravanList.IsItemInSlotEquippedAndCursed(context, items, member, slot))
            {
                CaravanList.SayWithPortrait(context, PassAnotherItem);
                continue;
            }

            CaravanList.SayWithPortrait(context, PassTheItemToWhom, [item]);

            // The recipient list gets the item and the Receive action; when the recipient's hands
            // are full, its answer also carries the slot to trade.
            recipient = context.Ask(new MembersListQuestion(MembersListPage.Items, CaravanList.Members(previousOwnership, CaravanList.MemberGroup.All), ItemAction.Receive, item));
            if (recipient.Member is not { } hand)
            {
                CaravanList.SayInline(context, 4);
                CaravanList.SayWithPortrait(context, PassAnotherItem);
                continue;
            }

            // Giving an item to its own owner takes it out of its slot and adds it back to the
            // same member.
            if (hand == member)
            {
                Inventory.RemoveItemBySlot(previousOwnership, member, slot, items);
                Inventory.AddItem(previousOwnership, member, item);
                CaravanList.SayWithPortrait(context, NowHasItemInHand, [member, item]);
                CaravanList.SayWithPortrait(context, PassAnotherItem);
                continue;
            }

            // Counts the recipient's non-empty slots; only a full hand of four turns the pass into
            // an exchange.
            int size = previousOwnership.Combatants[hand].Items.Count(heldItem => heldItem.Item != ItemNothing);
            if (size == ItemSlots)
            {
                int exchangeSlot = RequireSlot(recipient, "caravanItemSubmenu_Give (the exchange)");
                int replacement = CaravanList.ItemEntry(previousOwnership, hand, exchangeSlot);

                // The recipient's traded item must not be an equipped cursed one either, or the
                // whole exchange is dropped.
                if (CaravanList.IsItemInSlotEquippedAndCursed(context, items, hand, exchangeSlot))
                {
                    CaravanList.SayWithPortrait(context, PassAnotherItem);
                    continue;
                }

                // Both items leave their slots before either is added, so each member has a free
                // slot to receive into and both hands end at four items again.
                Inventory.RemoveItemBySlot(previousOwnership, hand, exchangeSlot, items);
                Inventory.RemoveItemBySlot(previousOwnership, member, slot, items);
                Inventory.AddItem(previousOwnership, hand, item);
                Inventory.AddItem(previousOwnership, member, replacement);

                CaravanList.SayWithPortrait(context, 41, [item, hand, replacement]);
            }
            else
            {
                // Adding to the recipient first leaves the owner's slots untouched, so removing by
                // slot still takes the given item.
                Inventory.AddItem(previousOwnership, hand, item);
                Inventory.RemoveItemBySlot(previousOwnership, member, slot, items);
                CaravanList.SayWithPortrait(context, ItemBelongsToNow, [item, hand]);
            }
            CaravanList.SayWithPortrait(context, PassAnotherItem);
        } while (true);
    }

    /// <summary>
    /// Putting one of the party's items on one of them.
    /// </summary>
    public static void Equip(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items)
    {
        CaravanList.SayWithPortrait(context, WhoWillYouEquip);
        do
        {
            var who = context.Ask(new MembersListQuestion(MembersListPage.Items,
                    CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.All), ItemAction.Equip));
            if (who.Member is not { } member)
            {
                CaravanList.SayInline(context, 4);
                return;
            }

            // A false result from the equip windows skips the prompt and goes straight back to the
            // member list.
            if (EquipWindows.Run(context, items, member))
            {
                CaravanList.SayWithPortrait(context, EquipAnotherItem);
            }
        } while (true);
    }

    ///<summary>
    /// Throwing away one of the party's items.
    ///</summary>
    public static void Drop(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items)
    {
        // Captured once; every member list, item read and inventory change in the loop goes
        // through this reference.
        var previousOwnership = context.State.Saved;
        CaravanList.SayWithPortrait(context, DiscardWhoseItem);
        MembersListAnswer owner;
        int member;
        do
        {
            owner = context.Ask(new MembersListQuestion(MembersListPage.Items, CaravanList.Members(previousOwnership, CaravanList.MemberGroup.All), ItemAction.Give));
            if (owner.Member is not { } someone)
            {
                CaravanList.SayInline(context, 4);
                return;
            }
            member = someone;
            int slot = RequireSlot(owner, "caravanItemSubmenu_Drop");

            int item = CaravanList.ItemEntry(previousOwnership, member, slot);
            // Equipped cursed items are refused first, then unsellable ones; both refusals go back
            // to the owner list.
            if (CaravanList.IsItemInSlotEquippedAndCursed(context, items, member, slot))
            {
                CaravanList.SayWithPortrait(context, DiscardAnotherItem);
                continue;
            }

            if (CaravanList.IsItemUnsellable(context, items, item))
            {
                CaravanList.SayWithPortrait(context, DiscardAnotherItem);
                continue;
            }

            CaravanList.SayInline(context, 44, [item]);
            // A no answer says the back-out line and returns to the owner list without dropping
            // anything.
            if (!context.Ask(new YesNoQuestion()).Yes)
            {
                CaravanList.SayInline(context, 4);
                CaravanList.SayWithPortrait(context, DiscardAnotherItem);
                continue;
            }

            // The item value was read before the drop, so the Rare check and the message still
            // name it; rare items also go to the deals list.
            Inventory.DropItemBySlot(previousOwnership, member, slot, items);
            if (items[item & ItemIndexMask].Type.HasFlag(ItemTypeFlags.Rare))
            {
                Inventory.AddItemToDeals(previousOwnership, item);
            }

            CaravanList.SayWithPortrait(context, 42, [item]);
            CaravanList.SayWithPortrait(context, DiscardAnotherItem);
        } while (true);
    }

    /// <summary>The item slot of a members list answer that picked a member's item; a missing one
    /// is a bug in the caller, not something the player did.</summary>
    private static int RequireSlot(MembersListAnswer answer, string routine)
    {
        // A member without a slot is a caller error, so the routine's name is put into the message
        // to show which submenu asked.
        if (answer.ItemSlot is not { } slot)
            throw new ArgumentException(routine + ": the members list answered a member and an item without an item slot");

        return slot;
    }

    /// <summary>The field-item-effect seeds a <see cref="Use"/> call hands out, in order.</summary>
    /// <remarks>
    /// With no list, no seed is handed out and the rng is left as it is.
    /// </remarks>
    private sealed class EffectSeeds
    {
        /// <summary>
        /// Hidden from the debugger view.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IReadOnlyList<RngState>? _seeds;
        /// <summary>
        /// Index of the next seed to hand out; it only grows.
        /// </summary>
        private int _next;

        public EffectSeeds(IReadOnlyList<RngState>? seeds) => _seeds = seeds;

        /// <summary>Hands the next seed out; running more effects than seeds were recorded is refused.</summary>
        public RngState? Take()
        {
            // With no list, Take always returns null and the caller leaves the rng alone.
            if (_seeds is null) return null;
            // Once every recorded state is used, another effect throws: with two seeds, the third
            // Take fails.
            if (_next >= _seeds.Count)
                throw new InvalidOperationException(
                    $"CaravanItems: more field-item effects were run than the {_seeds.Count} recorded UseItemOnField calls");

            return _seeds[_next++];
        }
    }
}
