using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Game;
using SF2.Core.Game.Caravan;
using SF2.Core.Game.Rules;
using SF2.Core.Field.Events;
using BattleDerivedStats = SF2.Core.Battle.Rules.DerivedStats;
using EquipKind = SF2.Core.Battle.Rules.EquipKind;
using Targeting = SF2.Core.Battle.Rules.Targeting;

namespace SF2.Core.Field.Rules;

/// <summary>The field branch of the top menu. The diamond menu's answer is a direction, and the menu loops until a cancel or an
/// action that ends the turn. Up shows the member list, Left opens magic (DETOX cures a status, EGRESS on the overworld warps to
/// the save point), Right opens the item page, and Down searches the area and closes the menu.</summary>
public static class FieldMenuRules
{
    private const int CastSpell = 243;
    private const int NothingHappened = 312;
    private const int UseMagicOnWhom = 108;
    private const int NoLongerCursed = 303;
    private const int NoLongerStunned = 302;
    private const int NoLongerPoisoned = 301;
    private const int NothingHappenedToTarget = 422;
    private const int UsedTheItem = 73;
    private const int CannotUnequipCursed = 55;
    private const int PassTheItemToWhom = 54;
    private const int ChangedHands = 74;
    private const int ItemBelongsToNow = 65;
    private const int ItemExchangedFor = 66;
    private const int CannotDiscardItem = 62;
    private const int ConfirmDiscard = 69;
    private const int DiscardedTheItem = 67;

    /// <summary>
    /// Marks an empty item slot.
    /// </summary>
    private const int ItemNothing = 127;
    /// <summary>The Angel Wing item-entry id.</summary>
    private const int ItemAngelWing = 4;
    private const int ItemSlots = 4;
    private const int SpellDetox = 2;
    private const int SpellEgress = 10;

    /// <summary>Map 66 is the first overworld map number and 78 the last.</summary>
    private const int MapOverworldFirst = 66;
    private const int MapOverworldLast = 78;

    /// <summary>The spell levels from which DETOX also cures a stun and a curse.</summary>
    private const int DetoxCuresStun = 2;
    private const int DetoxCuresCurse = 3;

    public static void FieldMenu(ServiceContext context, FieldMenuData data, IReadOnlyList<RngState?>? effectSeeds = null)
        => FieldMenu(context, data, new EffectSeeds(effectSeeds));

    private static void FieldMenu(ServiceContext context, FieldMenuData data, EffectSeeds seeds)
    {
        while (true)
        {
            // The cursor starts on Up each time the menu reopens.
            DiamondMenuAnswer answer = context.Ask(new DiamondMenuQuestion(DiamondMenu.Field, DiamondChoice.Up));
            // A missing choice is a cancel and closes the field menu.
            if (answer.Choice is not { } choice)
                return;
            switch (choice)
            {
                case DiamondChoice.Up:
                    Member(context);
                    break;
                case DiamondChoice.Left:
                    if (Magic(context, data))
                        return;
                    break;
                case DiamondChoice.Right:
                    if (Item(context, data, seeds))
                        return;
                    break;
                // Down, and any other direction, searches and always closes the menu.
                default:
                    Search(context, data);
                    return;
            }
        }
    }

    /// <summary>Shows the list of all members until it is cancelled.</summary>
    private static void Member(ServiceContext context)
    {
        // The list is read once because viewing members changes nothing.
        IReadOnlyList<int> members = CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.All);
        while (true)
        {
            MembersListAnswer answer = context.Ask(new MembersListQuestion(MembersListPage.Members, members, ItemAction.None));
            // Picking a member keeps the list open. Only a cancel leaves.
            if (answer.Member is null)
                return;
        }
    }

    /// <summary>Returns true when a field action ended the turn. DETOX runs its own target window; a cancelled target window
    /// reopens the magic list. EGRESS on an overworld map warps; any other spell says that nothing happened.</summary>
    private static bool Magic(ServiceContext context, FieldMenuData data)
    {
        GameState game = context.State;
        while (true)
        {
            IReadOnlyList<int> members = CaravanList.Members(game.Saved, CaravanList.MemberGroup.All);
            MembersListAnswer caster = context.Ask(new MembersListQuestion(MembersListPage.Magic, members, ItemAction.None));
            // A member without a spell is treated like a cancel.
            if (caster.Member is not { } member || caster.Spell is not { } picked)
                return false;

            int spellIndex = picked.Spell;
            int level = picked.Level;
            if (spellIndex == SpellDetox)
            {
                // Detox asks for the target before announcing the cast, so a cancel costs nothing.
                if (!Detox(context, data, members, member, spellIndex, level))
                    continue; // a cancelled target window reopens the list
                // A finished DETOX never ends the turn, so the field menu reopens.
                return false;
            }

            // Every spell but DETOX announces the cast before its effect is known. Only DETOX and
            // EGRESS spend MP.
            SayCastSpell(context, member, spellIndex, level);
            // Outside maps 66..78 EGRESS is cast and reported as doing nothing, without spending
            // MP.
            if (spellIndex == SpellEgress && IsOverworld(game.Saved.Map))
            {
                Egress(context, data, member, spellIndex, level);
                return true;
            }
            FieldText.Say(context, NothingHappened, []);
            return false;
        }
    }

    /// <summary>Asks for a target, then spends the caster's MP and clears the curse (level 3 and up, which also unequips),
    /// the stun (level 2 and up) and the poisoning; with nothing cleared it says that nothing happened. Returns false when the
    /// target window is cancelled.</summary>
    private static bool Detox(ServiceContext context, FieldMenuData data, IReadOnlyList<int> members, int caster, int spellIndex, int level)
    {
        GameState game = context.State;
        FieldText.Say(context, UseMagicOnWhom, []);
        MembersListAnswer target = context.Ask(new MembersListQuestion(MembersListPage.Items, members, ItemAction.None));
        if (target.Member is not { } member)
            return false;

        SayCastSpell(context, caster, spellIndex, level);
        // MP is spent once a target is picked, before the status is read, so a cast that cures
        // nothing still costs MP.
        DecreaseMp(game.Saved, data, caster, spellIndex, level);

        Combatant combatant = Combatant(game.Saved, member);
        StatusEffects status = combatant.Status;
        bool cleared = false;
        // Curse, then stun, then poison sets the order of the messages. The level gates mean a
        // level 1 DETOX only ever cures poison.
        if (level >= DetoxCuresCurse && status.Curse)
        {
            status = status with { Curse = false };
            FieldText.Say(context, NoLongerCursed, [member]);
            cleared = true;
            Inventory.UnequipAllItemsIfNotCursed(game.Saved, member, data.Battle.Items);
        }
        if (level >= DetoxCuresStun && status.Stun)
        {
            status = status with { Stun = false };
            FieldText.Say(context, NoLongerStunned, [member]);
            cleared = true;
        }
        if (status.Poison)
        {
            status = status with { Poison = false };
            FieldText.Say(context, NoLongerPoisoned, [member]);
            cleared = true;
        }
        if (!cleared)
            FieldText.Say(context, NothingHappenedToTarget, []);
        // The status is written back only after every check, and derived stats are recomputed
        // after it so any unequip from the curse cure counts.
        combatant.Status = status;
        BattleDerivedStats.UpdateCombatantStats(game.Saved, member, data.Battle.Items);
        return true;
    }

    /// <summary>Spends the caster's MP and warps to the save point chosen for the egress map, placing the raft when the
    /// save point names one.</summary>
    private static void Egress(ServiceContext context, FieldMenuData data, int caster, int spellIndex, int level)
    {
        GameState game = context.State;
        DecreaseMp(game.Saved, data, caster, spellIndex, level);
        var (placement, raft) = Savepoints.GetSavepointForMap(game.Saved, data.Exits, game.EgressMap);
        // A save point without a raft keeps the current raft.
        if (raft is not null)
            game.Raft = raft;
        int facing = placement.Facing ?? throw new InvalidOperationException("GetSavepointForMap always names a facing (egressinit.asm:20-32, :49-52)");
        // The warp is only queued here. It takes effect after the menu returns true and closes.
        FieldOf(context).PendingEvent = new MapEvent(MapEventKind.Warp, placement.Map, placement.X, placement.Y,
            facing, false, false);
        // The player is always on foot after the warp.
        game.PlayerType = PlayerVehicle.Bowie;
    }

    private static bool Item(ServiceContext context, FieldMenuData data, EffectSeeds seeds)
    {
        while (true)
        {
            DiamondMenuAnswer answer = context.Ask(new DiamondMenuQuestion(DiamondMenu.Item, DiamondChoice.Up));
            if (answer.Choice is not { } choice)
                return false;
            switch (choice)
            {
                case DiamondChoice.Up:
                    // Only Use can end the turn. Give, Equip and Drop always return to this item
                    // menu.
                    if (Use(context, data, seeds))
                        return true;
                    break;
                case DiamondChoice.Left:
                    Give(context, data);
                    break;
                case DiamondChoice.Right:
                    Equip(context, data);
                    break;
                default:
                    Drop(context, data);
                    break;
            }
        }
    }

    /// <summary>Uses an item. An Angel Wing on the overworld is not supported. An item that is not usable on the field runs the
    /// map's item event, which ends the turn; without one the item is reported as used to no effect. Otherwise a target is chosen
    /// (a cancel reopens the user list), the next recorded effect seed is applied, the effect runs and the item is removed.</summary>
    private static bool Use(ServiceContext context, FieldMenuData data, EffectSeeds seeds)
    {
        GameState game = context.State;
        IReadOnlyList<int> members = CaravanList.Members(game.Saved, CaravanList.MemberGroup.All);
        while (true)
        {
            MembersListAnswer user = context.Ask(new MembersListQuestion(MembersListPage.Items, members, ItemAction.Use));
            if (user.Member is not { } member)
                return false;
            int userPick = RequireSlot(user, "the field menu's USE");
            int entry = CaravanList.ItemEntry(game.Saved, member, userPick);
            if (entry == ItemAngelWing && IsOverworld(game.Saved.Map))
            {
                // The item is removed and reported before the throw, so this path changes the
                // saved state before it fails.
                Inventory.RemoveItemBySlot(game.Saved, member, userPick, data.Battle.Items);
                FieldText.Say(context, UsedTheItem, [member, entry]);
                throw new NotSupportedException("the field menu's Angel Wing deducts MP for the unwritten spellEntry local (mainactions.asm:110-114 reached from :241): the value is stack residue, not game state (docs/ram/field.md §6.3, §10.2 item 8)");
            }
            if (!FieldItemEffects.IsItemUsableOnField(data.Tables, entry))
            {
                FieldState field = FieldOf(context);
                var leader = field.Entities[0];
                // The event runs at the leader's position and facing. The leader is entity 0.
                bool eventRan = MapEventRunner.RunItemEvent(context, data.Events, leader.X, leader.Y, leader.Facing, entry);
                // A map item event ends the turn, and the whole field menu closes.
                if (eventRan)
                    return true;
                FieldText.Say(context, UsedTheItem, [member, entry]);
                FieldText.Say(context, NothingHappenedToTarget, [entry]);
                return false;
            }

            MembersListAnswer targeted = context.Ask(new MembersListQuestion(MembersListPage.Members, members, ItemAction.None));
            // Cancelling the target reopens the user list rather than the item menu.
            if (targeted.Member is not { } target)
                continue;
            // One seed is taken per effect actually run, in order, only on this path. Taking it
            // before the effect means the effect's random draws start from the recorded state. A
            // null seed leaves the RNG as it is.
            if (seeds.Take() is { } effectSeed)
                game.Saved.Rng = effectSeed;
            FieldItemEffects.Use(context, data.Battle, target, entry);
            // The item is removed after its effect runs.
            Inventory.RemoveItemBySlot(game.Saved, member, userPick, data.Battle.Items);
            return false;
        }
    }

    /// <summary>Passes an item to another member; an equipped cursed item cannot be passed.</summary>
    private static void Give(ServiceContext context, FieldMenuData data)
    {
        GameState game = context.State;
        IReadOnlyList<int> members = CaravanList.Members(game.Saved, CaravanList.MemberGroup.All);
        while (true)
        {
            MembersListAnswer giver = context.Ask(new MembersListQuestion(MembersListPage.Items, members, ItemAction.Use));
            if (giver.Member is not { } member)
                return;
            int slot = RequireSlot(giver, "the field menu's GIVE");
            int entry = CaravanList.ItemEntry(game.Saved, member, slot);
            // The check runs before the recipient is asked, so a refused item reopens the giver
            // list.
            if (EquippedAndCursed(game.Saved, data, member, slot))
            {
                FieldText.Say(context, CannotUnequipCursed, [entry]);
                continue;
            }
            if (GiveToRecipient(context, data, members, member, slot, entry))
                return;
        }
    }

    /// <summary>Asks for the recipient. A recipient with room takes the item; a full recipient exchanges it for the picked
    /// item, unless that item is equipped and cursed, in which case the recipient list reopens. A cancel returns false.</summary>
    private static bool GiveToRecipient(ServiceContext context, FieldMenuData data, IReadOnlyList<int> members, int member, int slot, int entry)
    {
        GameState game = context.State;
        while (true)
        {
            FieldText.Say(context, PassTheItemToWhom, [entry]);
            MembersListAnswer recipient = context.Ask(new MembersListQuestion(
                MembersListPage.Items, members, ItemAction.Receive, Item: entry));
            if (recipient.Member is not { } other)
                return false;
            // A slot holding ItemNothing counts as empty, so the recipient is full only when all
            // ItemSlots slots hold an item.
            int held = game.Saved.Combatants[other].Items.Count(item => item.Item != ItemNothing);
            // With room, the item moves without asking for a partner slot. The same path serves a
            // member giving to itself.
            if (held != ItemSlots)
            {
                Inventory.RemoveItemBySlot(game.Saved, member, slot, data.Battle.Items);
                Inventory.AddItem(game.Saved, other, entry);
                if (other == member)
                    FieldText.Say(context, ChangedHands, [member, entry]);
                else
                    FieldText.Say(context, ItemBelongsToNow, [entry, other]);
                return true;
            }
            int partnerSlot = RequireSlot(recipient, "the field menu's GIVE (the exchange)");
            int partnerEntry = CaravanList.ItemEntry(game.Saved, other, partnerSlot);
            // Only the recipient's item is checked here, because Give already refused a cursed
            // equipped item from the giver.
            if (EquippedAndCursed(game.Saved, data, other, partnerSlot))
            {
                FieldText.Say(context, CannotUnequipCursed, [partnerEntry]);
                continue;
            }
            // Unequips only the giver's item, and always before the slots are rewritten.
            Inventory.UnequipItemBySlotIfNotCursed(game.Saved, member, slot, data.Battle.Items);
            // A member exchanging a slot with itself changes nothing in the inventory, but the
            // item is still unequipped and the changed-hands text still shows.
            if (other != member || partnerSlot != slot)
            {
                Inventory.DropItemBySlot(game.Saved, member, slot, data.Battle.Items);
                Inventory.AddItem(game.Saved, member, partnerEntry);
                // Only a self-exchange with the partner slot after the giver's slot lowers the
                // index, so it still names the partner item once the earlier slot is gone. For
                // example, giving slot 1 to oneself for slot 3 removes from slot 2.
                if (other == member && partnerSlot >= slot)
                    partnerSlot--;
                Inventory.RemoveItemBySlot(game.Saved, other, partnerSlot, data.Battle.Items);
                Inventory.AddItem(game.Saved, other, entry);
            }
            if (other == member)
                FieldText.Say(context, ChangedHands, [member, entry]);
            else
                FieldText.Say(context, ItemExchangedFor, [entry, other, partnerEntry]);
            return true;
        }
    }

    /// <summary>Opens the equip windows for a chosen member; a cancelled equip window returns to the member list.</summary>
    private static void Equip(ServiceContext context, FieldMenuData data)
    {
        GameState game = context.State;
        IReadOnlyList<int> members = CaravanList.Members(game.Saved, CaravanList.MemberGroup.All);
        while (true)
        {
            MembersListAnswer member = context.Ask(new MembersListQuestion(MembersListPage.Items, members, ItemAction.Equip));
            if (member.Member is not { } picked)
                return;
            // True from the equip windows leaves the equip menu. False reopens the member list.
            if (EquipWindows.Run(context, data.Battle.Items, picked))
                return;
        }
    }

    /// <summary>Discards the chosen item after a confirmation. An unsellable item or an equipped cursed item is refused; a
    /// declined confirmation reopens the list; a discarded rare item goes to the deals.</summary>
    private static void Drop(ServiceContext context, FieldMenuData data)
    {
        GameState game = context.State;
        IReadOnlyList<int> members = CaravanList.Members(game.Saved, CaravanList.MemberGroup.All);
        while (true)
        {
            MembersListAnswer dropper = context.Ask(new MembersListQuestion(MembersListPage.Items, members, ItemAction.Use));
            if (dropper.Member is not { } member)
                return;
            int slot = RequireSlot(dropper, "the field menu's DROP");
            int entry = CaravanList.ItemEntry(game.Saved, member, slot);
            // The definition is read before removal so its Rare flag is still available
            // afterwards.
            ItemDefinition item = data.Battle.Items[game.Saved.Combatants[member].Items[slot].Item];
            // Checked before the confirmation, so an unsellable item is refused without asking. A
            // refusal leaves the drop menu.
            if (item.Type.HasFlag(ItemTypeFlags.Unsellable))
            {
                FieldText.Say(context, CannotDiscardItem, [entry]);
                return;
            }
            FieldText.Say(context, ConfirmDiscard, [entry]);
            if (!context.Ask(new YesNoQuestion()).Yes)
                continue;
            // Checked only after a yes, so a cursed equipped item is refused after the
            // confirmation.
            if (EquippedAndCursed(game.Saved, data, member, slot))
            {
                FieldText.Say(context, CannotUnequipCursed, [entry]);
                return;
            }
            Inventory.RemoveItemBySlot(game.Saved, member, slot, data.Battle.Items);
            FieldText.Say(context, DiscardedTheItem, [entry]);
            // A rare item only goes to the deals once it has been removed from the member.
            if (item.Type.HasFlag(ItemTypeFlags.Rare))
                Inventory.AddItemToDeals(game.Saved, entry);
            return;
        }
    }

    /// <summary>Searches the area in front of the leader and shows what was found.</summary>
    private static void Search(ServiceContext context, FieldMenuData data)
    {
        GameState game = context.State;
        AreaSearch search = Probes.CheckArea(FieldOf(context), game.Saved, data.Chests, data.OtherItems, data.AreaDescriptions, SearchSource.FieldMenu);
        MapEventRunner.ShowSearch(context, data.Events, search, SearchSource.FieldMenu);
    }

    /// <summary>True when the slot holds the member's equipped weapon or ring and that item is cursed.</summary>
    private static bool EquippedAndCursed(BattleState state, FieldMenuData data, int member, int slot)
    {
        Combatant combatant = Combatant(state, member);
        ItemSlot item = combatant.Items[slot];
        EquipKind? kind = EquipmentKind(data, item.Item);
        // Only weapons and rings can be equipped, so other items never block a give or drop.
        if (kind is null)
            return false;
        // A slot counts only if it is the one equipped for its kind. An unequipped cursed weapon
        // in another slot can still be moved.
        return Battle.Rules.ItemMenuActions.EquippedSlot(combatant, data.Battle.Items, kind.Value) == slot
               && data.Battle.Items[item.Item].IsCursed;
    }

    /// <summary>A weapon reads as the weapon kind, a ring as the ring kind, anything else as neither.</summary>
    private static EquipKind? EquipmentKind(FieldMenuData data, int item)
    {
        ItemDefinition definition = data.Battle.Items[item];
        if (definition.IsWeapon)
            return EquipKind.Weapon;
        if (definition.IsRing)
            return EquipKind.Ring;
        return null;
    }

    /// <summary>Subtracts the cost of the spell cast, at the level cast, from the caster's MP, clamped.</summary>
    private static void DecreaseMp(BattleState state, FieldMenuData data, int caster, int spellIndex, int level)
    {
        int cost = data.Battle.Spells.Find(new SpellEntry((byte)Targeting.EntryByte(new SpellSlot(spellIndex, level)))).MpCost;
        Combatant combatant = Combatant(state, caster);
        combatant.Mp = BattleDerivedStats.DecreaseAndClampByte(combatant.Mp, cost, combatant.MpMax);
    }

    private static void SayCastSpell(ServiceContext context, int caster, int spellIndex, int level)
        => FieldText.Say(context, CastSpell, [caster, spellIndex], level);

    /// <summary>The map must lie in 66..78 inclusive.</summary>
    private static bool IsOverworld(int map) => map is >= MapOverworldFirst and <= MapOverworldLast;

    private static FieldState FieldOf(ServiceContext context)
        => context.State.Field ?? throw new InvalidOperationException(
            "the field menu runs between battles, where GameState.Field is the map (F-34); it is null in marathon mode and in battle");

    private static Combatant Combatant(BattleState state, int combatant)
        => Battle.Rules.DerivedStats.CombatantAt(state, combatant);

    /// <summary>
    /// A member without a slot breaks the contract of the item pages, so it throws instead of
    /// guessing a slot.
    /// </summary>
    private static int RequireSlot(MembersListAnswer answer, string routine)
        => answer.ItemSlot
            ?? throw new ArgumentException($"{routine}: the members list answered a member and an item without an item slot");

    /// <summary>
    /// One instance lives for a whole FieldMenu call, so the counter spans every reopening of the
    /// menus. A null list never throws and never overrides the RNG.
    /// </summary>
    private sealed class EffectSeeds(IReadOnlyList<RngState?>? seeds)
    {
        private int _next;

        public RngState? Take() => seeds is null ? null
            : _next < seeds.Count ? seeds[_next++]
            : throw new InvalidOperationException($"FieldMenu: more field-item effects were run than the {seeds.Count} recorded UseItemOnField calls");
    }
}
