using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Services;
using SF2.Core.Game;
using SF2.Core.Game.Rules;

namespace SF2.Core.Field.Services;

/// <summary>
/// The shop from the field: <c>B3F1C</c> in <c>COUNTER.ASM</c>.  The coordinator opens on the
/// tile in front of the template's counter and runs this routine as a service.
///
/// Five siblings: Buy (<see cref="Buy"/>), Sell (<see cref="Sell"/>), Repair (<see
/// cref="Repair"/>), Deals (<see cref="Deals"/>), Leave. The page's looping actions are
/// members lists (<see cref="MembersListPage.Items"/>).
///
/// Every pick rebuilds the whole ally force from the party tables
/// (<see cref="ForceMembership.UpdateForce"/>) - the port of <c>MenuUpdatePartyList</c>.
/// The buyer pick of Buy and Deals derives <see cref="DerivedStats"/> for every member who
/// can equip a bought weapon or ring.
///
/// Buy and Deals share <c>BuyItem</c>; after the purchase the code equips a weapon or ring
/// on request.
/// </summary>
public static class Shop
{
    /// <summary>Everyone carries four items: <c>PartyItemCount</c>.</summary>
    private const int SlotCount = 4;

    /// <summary>Deals holds indexes 0..127: <c>MAX_DEALS_ITEM</c>.</summary>
    private const int DealsItemCount = 128;

    // The sell price is three quarters of the catalogue price (x - (x >> 2) in the code).
    private const int SellPriceMultiplier = 3;
    private const int SellPriceShift = 2;

    // Repair costs a quarter of the price, the same shift.
    private const int RepairPriceShift = 2;

    /// <summary>The equip and unequip result for a cursed piece.</summary>
    private const int EquipResultCursed = 2;

    /// <summary>"Welcome!": <c>PrintMessage_158</c>.</summary>
    public const int Greeting = 158;

    /// <summary>"Thank you!": <c>PrintMessage_161</c>.</summary>
    public const int Farewell = 161;

    /// <summary>"What do you want to buy?": <c>PrintMessage_162</c>.</summary>
    public const int WhatDoYouWantToBuy = 162;

    /// <summary>"{item} costs {price} coins.": <c>PrintMessage_163</c>, with the code's
    /// <c>AddAmtToPriceMessage_ShopItemCost</c> price argument.</summary>
    public const int ItemCosts = 163;

    /// <summary>"Oh, shucks!": <c>PrintMessage_164</c>.</summary>
    public const int OhShucks = 164;

    /// <summary>"You need more money!": <c>PrintMessage_165</c>.</summary>
    public const int YouNeedMoreMoney = 165;

    /// <summary>"Who gets it?": <c>PrintMessage_166</c> - the buy target prompt.</summary>
    public const int WhoGetsIt = 166;

    /// <summary>"Can't be equipped.": <c>PrintMessage_167</c>, printed with the buyer's
    /// number.</summary>
    public const int CantBeEquipped = 167;

    /// <summary>"{character}'s hands are full.": <c>PrintMessage_168</c>.</summary>
    public const int HandsAreFull = 168;

    /// <summary>"Here ya go.": <c>PrintMessage_169</c>.</summary>
    public const int HereYaGo = 169;

    /// <summary>"What would you like?": <c>PrintMessage_171</c> - Deals.</summary>
    public const int WhatWouldYouLike = 171;

    /// <summary>"It's out of stock.": <c>PrintMessage_172</c>.</summary>
    public const int OutOfStock = 172;

    /// <summary>"Equip it now?": <c>PrintMessage_173</c> - the weapon and ring follow-up.</summary>
    public const int EquipItNow = 173;

    /// <summary>"It suits you.": <c>PrintMessage_174</c>.</summary>
    public const int ItSuitsYou = 174;

    /// <summary>"Oh no! It gets cursed.": <c>PrintMessage_175</c>, printed with the buyer's
    /// number.</summary>
    public const int GetsCursed = 175;

    /// <summary>"Can't remove cursed equipment!": <c>PrintMessage_176</c>, printed with the
    /// member's number (the unequip refuses a cursed piece).</summary>
    public const int CantRemoveCursedEquipment = 176;

    /// <summary>"Whose and which item to sell?": <c>PrintMessage_177</c>.
    /// </summary>
    public const int WhoseAndWhichItemToSell = 177;

    /// <summary>"I'll buy it for {price} coins.  OK?": <c>PrintMessage_178</c>, with the
    /// three-quarter sell price.</summary>
    public const int PriceOffer = 178;

    /// <summary>"Too bad.": <c>PrintMessage_179</c>.</summary>
    public const int TooBad = 179;

    /// <summary>"I can't buy that.": <c>PrintMessage_180</c> - selling unsellable stock.
    /// </summary>
    public const int CantBuyThat = 180;

    /// <summary>"I got it.": <c>PrintMessage_181</c>.</summary>
    public const int IGotIt = 181;

    /// <summary>"That is a rare item." with the price line, the <c>iBit7</c> sell branch
    /// (<c>PrintMessage_183</c> then <c>PrintMessagePrice</c>).</summary>
    public const int RareItemPrice = 183;

    /// <summary>"That's cursed.  I can't buy it.": <c>PrintMessage_184</c>.</summary>
    public const int ThatsCursed = 184;

    /// <summary>"Whose and which item to repair?": <c>PrintMessage_186</c>.</summary>
    public const int WhoseAndWhichItemToRepair = 186;

    /// <summary>"I'll repair it for {price} coins.  OK?": <c>PrintMessage_187</c>.</summary>
    public const int WillYouPayToRepair = 187;

    /// <summary>"It's not damaged.": <c>PrintMessage_188</c>.</summary>
    public const int NotDamaged = 188;

    /// <summary>"Not enough money.": <c>PrintMessage_189</c>.</summary>
    public const int NotEnoughMoney = 189;

    /// <summary>"(won't repair a cursed weapon).": <c>PrintMessage_190</c> - the equipped
    /// curse refusal.</summary>
    public const int WontRepairCursed = 190;

    /// <summary>"One moment.": <c>PrintMessage_191</c>.</summary>
    public const int OneMoment = 191;

    /// <summary>"Here you go.": <c>PrintMessage_192</c>.</summary>
    public const int HereYouGo = 192;

    /// <summary>Requisition 0x7F, "nothing": an empty item slot (<c>ItemEntryNothing</c>).
    /// </summary>
    private const int ItemEntryNothing = 127;

    /// <summary>
    /// Runs a whole shop visit as one of the field's service routines (<c>B3F1C</c> in
    /// <c>COUNTER.ASM</c>).  The returned routine is the visit with the stock the
    /// coordinator read off <paramref name="shop" />.
    /// </summary>
    public static ServiceRoutine Menu(BattleData data, ShopInventory shop)
    {
        // Null arguments fail when the routine is built, not later when the visit runs.
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(shop);
        return new ServiceRoutine(context => Run(context, data, shop));
    }

    /// <summary>
    /// The counter routine (<c>B3F1C</c>): the first page prompt, then pages until a page's
    /// escape.  Buy, Sell, Repair and Deals loop back to the first prompt on an escape; Leave
    /// runs the code's <c>END_PRINTMESSAGE</c> goodbye and returns.
    /// </summary>
    private static void Run(ServiceContext context, BattleData data, ShopInventory shop)
    {
        // Every page changes this saved state in place: gold, inventories, deals and slot repairs.
        var saved = context.State.Saved;
        // The shop's own copy of its item ids ($BE92; scenario data, ROM procedure input).
        int[] offered = [.. shop.Items.Select(static item => (int)item)];
        _ = context.Emit(new MessageShown(Greeting, Array.Empty<int>()));
        while (true)
        {
            // Up is the cursor's starting choice. Only null ends the visit; any choice outside the
            // four cases reopens the menu.
            var answer = context.Ask<DiamondMenuAnswer>(new DiamondMenuQuestion(DiamondMenu.Shop, DiamondChoice.Up));
            switch (answer.Choice)
            {
                case DiamondChoice.Up:
                    Buy(context, saved, data.Items, offered);
                    break;
                case DiamondChoice.Left:
                    Sell(context, saved, data.Items);
                    break;
                case DiamondChoice.Right:
                    Repair(context, saved, data.Items);
                    break;
                case DiamondChoice.Down:
                    Deals(context, saved, data.Items, offered);
                    break;
                case null:
                    // Leave is the only exit from the visit; escapes from Buy, Sell, Repair and
                    // Deals come back to the menu.
                    _ = context.Emit(new MessageShown(Farewell, Array.Empty<int>()));
                    return;
            }
        }
    }

    /// <summary>
    /// The Buy page (<c>B_Main</c>): "What do you want to buy?", pick a line, confirm with
    /// "&lt;item&gt; costs X coins.  OK?", pick a buyer on the
    /// <see cref="MembersListPage.Items" /> page, counter refusals (can't be equipped;
    /// hands full - with the code's "Oh, shucks!" too when that follow-up is declined),
    /// payment (<see cref="Gold.DecreaseGold" />), inventory add
    /// (<see cref="Inventory.AddItem" />) and - weapons and rings only - "Equip it now?" and
    /// the equip (<see cref="Inventory.EquipItemBySlot" />).
    /// </summary>
    private static void Buy(ServiceContext context, BattleState saved, ImmutableArray<ItemDefinition> items, IReadOnlyList<int> offered)
    {
        while (true)
        {
            _ = context.Emit(new MessageShown(WhatDoYouWantToBuy, Array.Empty<int>()));
            var answer = context.Ask<ShopScreenAnswer>(new ShopScreenQuestion(offered));
            if (answer.Position is null)
            {
                return;                                // escape: back to the prompt (B_Exit)
            }
            int position = answer.Position.Value;
            // The position indexes the list passed to the screen, so it must be within that list.
            int item = offered[position];              // the code's B_SelectedItem
            var definition = items[item];
            _ = context.Emit(new MessageShown(ItemCosts, [item], Number: Price(definition)));
            if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
            {
                _ = context.Emit(new MessageShown(OhShucks, Array.Empty<int>()));
                continue;
            }
            if (saved.Gold < definition.Price)
            {
                _ = context.Emit(new MessageShown(YouNeedMoreMoney, Array.Empty<int>()));
                continue;
            }

            while (true)
            {
                _ = context.Emit(new MessageShown(WhoGetsIt, Array.Empty<int>()));
                // The buyer list is shown in Use mode with the item as a preview.
                int? recipient = PickRecipient(context, saved, items, ItemAction.Use, item);
                if (recipient is null)
                {
                    _ = context.Emit(new MessageShown(OhShucks, Array.Empty<int>()));
                    break;                             // B_Exit back to the buy shelves
                }
                int member = recipient.Value;
                var combatant = BattlefieldGrid.CombatantAt(saved, member);
                // Four held items means full. Yes reopens "Who gets it?" for another member; no
                // says "Oh, shucks!" and goes back to the shelves.
                if (HeldCount(combatant) >= SlotCount)
                {
                    _ = context.Emit(new MessageShown(HandsAreFull, new[] { member }));
                    if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
                    {
                        _ = context.Emit(new MessageShown(OhShucks, Array.Empty<int>()));
                        break;                         // back to the buy shelves
                    }
                    continue;
                }
                // The weapon target filter ("Can't be equipped." + "Ready?"), then the buy.
                if (definition.IsWeapon && !IsEquippableBy(combatant, definition))
                {
                    _ = context.Emit(new MessageShown(CantBeEquipped, new[] { member }));
                    // Only weapons get this warning. Yes buys anyway without an equip offer; no
                    // goes back to "Who gets it?" without spending.
                    if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
                    {
                        continue;                      // back to "Who gets it?"
                    }
                }

                // Gold was checked against the same price before the buyer loop, and nothing in
                // the loop spends, so the check still holds here.
                _ = Gold.DecreaseGold(saved, definition.Price);
                _ = Inventory.AddItem(saved, member, item);
                // Items that are not weapons or rings are never equippable here, so they always
                // end on "Here ya go." without the equip offer.
                if (!IsEquippableBy(combatant, definition))
                {
                    _ = context.Emit(new MessageShown(HereYaGo, Array.Empty<int>()));
                    break;
                }
                _ = context.Emit(new MessageShown(EquipItNow, Array.Empty<int>()));
                if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
                {
                    _ = context.Emit(new MessageShown(HereYaGo, Array.Empty<int>()));
                    break;
                }
                EquipBought(context, saved, items, member, item);
                break;
            }
        }
    }

    /// <summary>
    /// The Buy page's weapon/ring equip: unequip the member's currently equipped piece of the
    /// same kind (<c>MenuBuy_UnequipCurrStartingWeapon</c> / <c>MenuBuy_UnequipCurrStartingRing</c>,
    /// see <see cref="ItemMenuActions.EquippedSlot"/>), refusing to remove a cursed piece, then
    /// equip the new item in the last slot (<c>MenuBuy_EquipItemInLastSlot</c>).
    /// </summary>
    private static void EquipBought(ServiceContext context, BattleState saved, ImmutableArray<ItemDefinition> items, int member, int item)
    {
        var combatant = BattlefieldGrid.CombatantAt(saved, member);
        var kind = items[item].IsWeapon ? EquipKind.Weapon : EquipKind.Ring;
        int currentSlot = ItemMenuActions.EquippedSlot(combatant, items, kind);
        // -1 means nothing of this kind is equipped, so there is nothing to remove first.
        if (currentSlot != -1)
        {
            int unequip = Inventory.UnequipItemBySlotIfNotCursed(saved, member, currentSlot, items);
            // A cursed current piece stops the swap after the purchase. The gold is spent and the
            // new item stays in the bag unequipped.
            if (unequip == EquipResultCursed)
            {
                _ = context.Emit(new MessageShown(CantRemoveCursedEquipment, new[] { member }));
                _ = context.Emit(new MessageShown(HereYaGo, Array.Empty<int>()));
                return;                                // the buy stays; the equip gives up
            }
        }
        // This relies on held items filling the slots from 0 upward, so the count minus one is the
        // slot AddItem just filled. The combatant is fetched again above, after the add, so the
        // count includes the new item.
        int lastSlot = HeldCount(combatant) - 1;       // the item just received
        int equip = Inventory.EquipItemBySlot(saved, member, lastSlot, items);
        _ = context.Emit(equip == EquipResultCursed
            ? new MessageShown(GetsCursed, new[] { member })
            : new MessageShown(ItSuitsYou, Array.Empty<int>()));
    }

    /// <summary>
    /// The Sell page (<c>S_Main</c>): "Whose and which item to sell?", the item pick,
    /// confirm "I'll buy it for X coins.  OK?" at 3/4 of the price (or "That is a rare item."
    /// with the price), refusals ("I can't buy that."; "Too bad."; "That's cursed." for an
    /// equipped cursed piece) and sale: the gold, the item dropped from the inventory
    /// (<see cref="Inventory.DropItemBySlot"/>), a rare item added to the deals
    /// (<see cref="Inventory.AddItemToDeals"/>), then "I got it.".
    /// </summary>
    private static void Sell(ServiceContext context, BattleState saved, ImmutableArray<ItemDefinition> items)
    {
        while (true)
        {
            _ = context.Emit(new MessageShown(WhoseAndWhichItemToSell, Array.Empty<int>()));
            // Sell and Repair both open the picker in Give mode with no preview item.
            var picked = PickHeldItem(context, saved, ItemAction.Give);
            if (picked is not var (member, slot, item))
            {
                return;                                // escape: back (S_Exit)
            }
            var definition = items[item];
            // Three quarters of the price, rounded down: a price of 100 gives 300 >> 2 = 75, and a
            // price of 7 gives 21 >> 2 = 5. It is worked out before the unsellable check but only
            // shown after it.
            uint sellPrice = (definition.Price * (uint)SellPriceMultiplier) >> SellPriceShift;
            // An unsellable item is refused before any price is offered.
            if ((definition.Type & ItemTypeFlags.Unsellable) != 0)
            {
                _ = context.Emit(new MessageShown(CantBuyThat, Array.Empty<int>()));
                continue;
            }
            bool rare = (definition.Type & ItemTypeFlags.Rare) != 0;
            // A rare item gets a different line but the same three-quarter price.
            _ = context.Emit(rare
                ? new MessageShown(RareItemPrice, Array.Empty<int>(), Number: sellPrice)
                : new MessageShown(PriceOffer, Array.Empty<int>(), Number: sellPrice));
            if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
            {
                _ = context.Emit(new MessageShown(TooBad, Array.Empty<int>()));
                continue;
            }
            // The curse check comes only after the player agrees to the price, so the price line
            // appears before the refusal.
            if (CursedAndEquipped(saved, items, member, slot, item))
            {
                _ = context.Emit(new MessageShown(ThatsCursed, Array.Empty<int>()));
                continue;
            }
            _ = Gold.IncreaseGold(saved, sellPrice);
            _ = Inventory.DropItemBySlot(saved, member, slot, items);
            // A sold rare item goes into the deals, where it can later be bought back.
            if (rare)
            {
                Inventory.AddItemToDeals(saved, item);
            }
            _ = context.Emit(new MessageShown(IGotIt, Array.Empty<int>()));
        }
    }

    /// <summary>
    /// The Repair page (<c>R_Main</c>): the same item pick as Sell, then "I'll repair it for X
    /// coins.  OK?" at a quarter of the price, refusals ("It's not damaged."; "Too bad.";
    /// "Not enough money."; "(won't repair a cursed weapon).") and payment plus repair: only on
    /// a damaged slot, and an equipped cursed piece is refused.
    /// </summary>
    private static void Repair(ServiceContext context, BattleState saved, ImmutableArray<ItemDefinition> items)
    {
        while (true)
        {
            _ = context.Emit(new MessageShown(WhoseAndWhichItemToRepair, Array.Empty<int>()));
            var picked = PickHeldItem(context, saved, ItemAction.Give);
            if (picked is not var (member, slot, item))
            {
                return;                                // escape: back (R_Exit)
            }
            // A quarter of the price, rounded down: 100 costs 25 to repair, and any price under 4
            // repairs for 0, which always passes the gold check.
            uint repairPrice = (uint)items[item].Price >> RepairPriceShift;
            var combatant = BattlefieldGrid.CombatantAt(saved, member);
            if (!combatant.Items[slot].Broken)
            {
                _ = context.Emit(new MessageShown(NotDamaged, Array.Empty<int>()));
                continue;
            }
            _ = context.Emit(new MessageShown(WillYouPayToRepair, Array.Empty<int>(), Number: repairPrice));
            if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
            {
                _ = context.Emit(new MessageShown(TooBad, Array.Empty<int>()));
                continue;
            }
            // Damage and the player's agreement are checked before the gold.
            if (saved.Gold < repairPrice)
            {
                _ = context.Emit(new MessageShown(NotEnoughMoney, Array.Empty<int>()));
                continue;
            }
            // An equipped cursed piece drops the repair.
            if (CursedAndEquipped(saved, items, member, slot, item))
            {
                _ = context.Emit(new MessageShown(WontRepairCursed, Array.Empty<int>()));
                continue;
            }
            _ = Gold.DecreaseGold(saved, repairPrice);
            // A with-expression makes a changed copy, so the slot has to be assigned back for the
            // repair to stick.
            combatant.Items[slot] = combatant.Items[slot] with { Broken = false };
            _ = context.Emit(new MessageShown(OneMoment, Array.Empty<int>()));
            _ = context.Emit(new MessageShown(HereYouGo, Array.Empty<int>()));
        }
    }

    /// <summary>
    /// The Deals page (<c>D_Main</c>): "What would you like?" over the deals items that are
    /// not in the current shop (<c>MenuPreparePage_ItemList_TradeExclude</c>); "It's out of
    /// stock." when there are none, else the same price confirm, can't-be-equipped refusal and
    /// buyer pick as Buy's (<c>BuyItem</c> is shared between the two), and the bought item
    /// leaves the deals.
    /// </summary>
    private static void Deals(ServiceContext context, BattleState saved, ImmutableArray<ItemDefinition> items, IReadOnlyList<int> shopItems)
    {
        while (true)
        {
            // This is rebuilt on every pass, so an item whose amount reaches zero after a purchase
            // drops out. An empty list leaves Deals at once with "It's out of stock."
            var dealsItems = DealsItemsNotInCurrentShop(saved, shopItems);
            if (dealsItems.Count == 0)
            {
                _ = context.Emit(new MessageShown(OutOfStock, Array.Empty<int>()));
                return;
            }
            _ = context.Emit(new MessageShown(WhatWouldYouLike, Array.Empty<int>()));
            var answer = context.Ask<ShopScreenAnswer>(new ShopScreenQuestion(dealsItems));
            if (answer.Position is null)
            {
                return;                                // escape: back to the prompt (D_Exit)
            }
            int position = answer.Position.Value;
            int item = dealsItems[position];
            var definition = items[item];
            _ = context.Emit(new MessageShown(ItemCosts, [item], Number: Price(definition)));
            if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
            {
                _ = context.Emit(new MessageShown(OhShucks, Array.Empty<int>()));
                continue;
            }
            if (saved.Gold < definition.Price)
            {
                _ = context.Emit(new MessageShown(YouNeedMoreMoney, Array.Empty<int>()));
                continue;
            }

            while (true)
            {
                _ = context.Emit(new MessageShown(WhoGetsIt, Array.Empty<int>()));
                int? recipient = PickRecipient(context, saved, items, ItemAction.Use, item);
                if (recipient is null)
                {
                    _ = context.Emit(new MessageShown(OhShucks, Array.Empty<int>()));
                    break;
                }
                int member = recipient.Value;
                var combatant = BattlefieldGrid.CombatantAt(saved, member);
                if (HeldCount(combatant) >= SlotCount)
                {
                    _ = context.Emit(new MessageShown(HandsAreFull, new[] { member }));
                    if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
                    {
                        _ = context.Emit(new MessageShown(OhShucks, Array.Empty<int>()));
                        break;
                    }
                    continue;                          // back to "Who gets it?"
                }
                if (definition.IsWeapon && !IsEquippableBy(combatant, definition))
                {
                    _ = context.Emit(new MessageShown(CantBeEquipped, new[] { member }));
                    if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
                    {
                        continue;
                    }
                }

                _ = Gold.DecreaseGold(saved, definition.Price);
                _ = Inventory.AddItem(saved, member, item);
                // The item comes off the deals only after the gold and the inventory add. A pick
                // that is escaped or refused leaves the deals untouched.
                Inventory.RemoveItemFromDeals(saved, item);
                if (!IsEquippableBy(combatant, definition))
                {
                    _ = context.Emit(new MessageShown(HereYaGo, Array.Empty<int>()));
                    break;
                }
                _ = context.Emit(new MessageShown(EquipItNow, Array.Empty<int>()));
                if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
                {
                    _ = context.Emit(new MessageShown(HereYaGo, Array.Empty<int>()));
                    break;
                }
                EquipBought(context, saved, items, member, item);
                break;
            }
        }
    }

    /// <summary>
    /// The deals list shown on the Deals prompt (<c>MenuPreparePage_ItemList_TradeExclude</c>
    /// after <c>CheckDealItemAmounts</c>): every item with a nonzero amount from the save's
    /// deals block (4-bit amounts packed two items per byte), minus the items the
    /// current shop sells.  Empty means the code's "It's out of stock." and no page.
    /// </summary>
    public static List<int> DealsItemsNotInCurrentShop(BattleState saved, IReadOnlyList<int> shopItems)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(shopItems);
        var listed = new List<int>();
        // All 128 deals indexes are scanned, so the block needs 64 bytes to cover them. A shorter
        // block reads the rest as empty.
        for (int item = 0; item < DealsItemCount; item++)
        {
            if (DealsAmount(saved, item) == 0)
            {
                continue;
            }
            // An item the current shop already sells is hidden from Deals even when its amount is
            // nonzero.
            if (!shopItems.Contains(item))
            {
                listed.Add(item);
            }
        }
        return listed;
    }

    /// <summary>
    /// One deals item's 4-bit amount (<c>GetItemAmount</c>), out of range (past the block)
    /// reading as none.
    /// </summary>
    public static int DealsAmount(BattleState saved, int item)
    {
        ArgumentNullException.ThrowIfNull(saved);
        // Two 4-bit amounts share a byte, the even item in the high nibble. Item 4 is the high
        // nibble of byte 2; item 5 is its low nibble.
        int address = item / 2;
        // Items past the end of the block read as zero. The uint cast also sends a negative
        // address into this branch.
        if ((uint)address >= (uint)saved.DealsItems.Length)
        {
            return 0;
        }
        byte packed = saved.DealsItems[address];
        return item % 2 == 0 ? packed >> 4 : packed & 0xF;
    }

    /// <summary>
    /// The shop's buyer prompt (<c>MenuPreparePage_BuyTargets</c>): rebuilds the ally force
    /// (<see cref="ForceMembership.UpdateForce"/>, the port of <c>MenuUpdatePartyList</c>),
    /// asks on <see cref="MembersListPage.Items"/> and, when the bought item is a weapon or
    /// ring, updates the derived stats of every member who can equip it.
    /// </summary>
    private static int? PickRecipient(ServiceContext context, BattleState saved, ImmutableArray<ItemDefinition> items, ItemAction action, int item)
    {
        ForceMembership.UpdateForce(saved);
        var slots = saved.Scratch.Targets.Select(static ally => (int)ally).ToArray();
        var answer = context.Ask<MembersListAnswer>(new MembersListQuestion(MembersListPage.Items, slots, action, item));
        // Stats are refreshed after the answer, whoever was picked and even on an escape, for
        // every listed ally the weapon or ring fits. Other kinds skip this.
        if (items[item].IsWeapon || items[item].IsRing)
        {
            foreach (int ally in slots)
            {
                if (IsEquippableBy(BattlefieldGrid.CombatantAt(saved, ally), items[item]))
                {
                    DerivedStats.UpdateCombatantStats(saved, ally, items);
                }
            }
        }
        return answer.Member;
    }

    /// <summary>
    /// Sell's and repair's item pick (<c>MenuPreparePage_ItemList_SellItem</c>): forces an
    /// update (<c>MenuPreparePage_LoadTargetList</c>), asks on
    /// <see cref="MembersListPage.Items"/> in item-action mode, and resolves the answer to
    /// the member, the slot and the item id held there.
    /// </summary>
    private static (int Member, int Slot, int Item)? PickHeldItem(ServiceContext context, BattleState saved, ItemAction action, int? preview = null)
    {
        ForceMembership.UpdateForce(saved);
        var slots = saved.Scratch.Targets.Select(static ally => (int)ally).ToArray();
        var answer = context.Ask<MembersListAnswer>(new MembersListQuestion(MembersListPage.Items, slots, action, preview));
        if (answer.Member is not int member)
        {
            return null;
        }
        // An answer with a member but no slot throws, because the sale or repair needs a slot to
        // act on.
        int slot = answer.ItemSlot ?? throw new ArgumentException($"the members list returned member {member} without an item slot: SELL and REPAIR need one");
        // The item id is read from the slot at the moment of picking, after the force rebuild.
        int item = BattlefieldGrid.CombatantAt(saved, member).Items[slot].Item;
        return (member, slot, item);
    }

    /// <summary>The buy price (<c>SetPriceAndMaxAmountToBuy</c>).</summary>
    private static long Price(ItemDefinition item) => item.Price;

    /// <summary>Held (non-nothing) slots of the four.</summary>
    private static int HeldCount(Combatant combatant) => combatant.Items.Count(held => held.Item != ItemEntryNothing);

    /// <summary>
    /// Weapon/ring vs the character's class bits (<c>GetCharFlag</c> on
    /// <c>ITEMDATA_EQUIP_BITS</c>); anything else is never equippable here.
    /// </summary>
    private static bool IsEquippableBy(Combatant combatant, ItemDefinition item) =>
        (item.IsWeapon || item.IsRing) && item.IsEquippableBy(combatant.Class ?? throw new ArgumentException($"combatant {combatant.Index} has no class: only allies hold items"));

    /// <summary>
    /// IsCursedAndEquippedByCurrentChar: cursed bit with the handled slot being the one the
    /// member has equipped for the item's kind.
    /// </summary>
    private static bool CursedAndEquipped(BattleState saved, ImmutableArray<ItemDefinition> items, int member, int slot, int item)
    {
        // An item that is not cursed never blocks, wherever it sits.
        if (!items[item].IsCursed)
        {
            return false;
        }
        var combatant = BattlefieldGrid.CombatantAt(saved, member);
        // Any item that is not a weapon is looked up as a ring here.
        var kind = items[item].IsWeapon ? EquipKind.Weapon : EquipKind.Ring;
        int currentSlot = ItemMenuActions.EquippedSlot(combatant, items, kind);
        // When nothing of the kind is equipped, -1 never equals a real slot, so the result is
        // false.
        return currentSlot == slot;
    }
}
