using System.Collections.Generic;
using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Game.Rules;

namespace SF2.Core.Game.Caravan;

/// <summary>
/// Builds the lists the caravan screens show; <c>Caravan_MakeMemberList</c>, <c>Caravan_MakeItemList</c>,
/// <c>Caravan_PrintNameInListWithPortrait</c>, <c>Caravan_CheckCursedAndPrint</c> and the lists' item
/// reads.
/// </summary>
public static class CaravanList
{
    /// <summary>
    /// Equal to ItemIndexMask, so an empty entry masked down to its index still reads as empty.
    /// </summary>
    internal const int ItemNothing = 127;

    /// <summary>
    /// The low seven bits hold the item number and bit 7 is the equipped flag; for example, entry
    /// 130 masks to item 2.
    /// </summary>
    internal const int ItemIndexMask = 127;

    private const int EquippedBit = 128;

    private const int AstralFollowerFlag = 70;

    public enum MemberGroup
    {
        All,
        BattleParty,
        Reserve,
    }

    /// <summary>
    /// One caravan members list: <c>Caravan_MakeMemberList_ListGroup* / StopInsert / Return</c>. The force
    /// is updated first, then the group is read.
    /// </summary>
    /// <param name="state"><c>InStatPtr</c>'s force, with its <c>BattleState.Scratch.Targets</c> list rebuilt.</param>
    /// <param name="group"><c>InCaravan_MemberList</c>'s group enumerator.</param>
    /// <returns>The group's combatants, in the order the compacted list holds them.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The group is none of the caravan's three groups.
    /// </exception>
    public static IReadOnlyList<int> Members(BattleState state, MemberGroup group)
    {
        // The dispatch rebuilds all three lists at Caravan_MakeMemberList_ListGroupAll, however the
        // enumerator was passed into it.
        ForceMembership.UpdateForce(state);
        // Each arm spreads into a new list, so a later UpdateForce rebuild leaves a list already
        // returned unchanged.
        return group switch
        {
            MemberGroup.All => [.. state.Scratch.Targets],
            MemberGroup.BattleParty => [.. BattleParty.Members(state)],
            MemberGroup.Reserve => [.. BattleParty.Reserve(state)],
            _ => throw new ArgumentOutOfRangeException(nameof(group), group,
                "not one of the three members lists the caravan builds"),
        };
    }

    /// <summary>
    /// The purchased consumables the items screen is built over: <c>Caravan_MakeItemList</c>, each stored
    /// byte widened to an item number.
    /// </summary>
    public static IReadOnlyList<int> StoredItems(BattleState state) =>
        [.. state.CaravanItems];

    /// <summary>
    /// The ally's item entry in a slot, for the callers reading a party member's item directly.
    /// </summary>
    public static int ItemEntry(BattleState state, int member, int slot) =>
        SF2.Core.Battle.ItemEntry.Word(state.Combatants[member].Items[slot]);

    /// <summary>
    /// <c>Caravan_CheckCursedAndPrint</c>: whether the item in the slot is a worn cursed one, announcing it
    /// with the owner's portrait when it is, the printed entry masked back off the equipped bit.
    /// </summary>
    public static bool IsItemInSlotEquippedAndCursed(
        ServiceContext context,
        ImmutableArray<ItemDefinition> items,
        int member,              // the party slot
        int slot                 // the item slot
    )
    {
        var itemSlot = context.State.Saved.Combatants[member].Items[slot];
        // The check short-circuits, so an unequipped slot returns false without its item being
        // looked up in the table.
        if (!itemSlot.Equipped || !items[itemSlot.Item].IsCursed)
        {
            return false;
        }
        // The name is printed from the entry with bit 7 cleared; for example, equipped entry 130
        // prints as item 2.
        SayWithPortrait(context,
            line: 30,
            names: [ItemEntry(context.State.Saved, member, slot) & ~EquippedBit]);
        return true;
    }

    /// <summary>
    /// <c>CaravanItems_GetType_Unsellable</c>: the caravan's sell and swap screens turn back any item the
    /// Unsellable flag sets in its type, announcing it with the portrait.
    /// </summary>
    public static bool IsItemUnsellable(ServiceContext context, ImmutableArray<ItemDefinition> items, int item)
    {
        // Masking lets an entry that still carries the equipped bit index the 128-entry range of
        // the table.
        var definition = items[item & ItemIndexMask];
        if (!definition.Type.HasFlag(ItemTypeFlags.Unsellable))
        {
            return false;
        }
        SayWithPortrait(context, 37, [item & ItemIndexMask]);
        return true;
    }

    /// <remarks>
    /// The buffer holds at most 64 items; an item past that is not added.
    /// </remarks>
    public static void AddItemToCaravan(BattleState state, int entry)
    {
        // A full buffer drops the item with no line said and nothing returned, so the caller can't
        // tell it was lost.
        if (state.CaravanItems.Length >= 64)
        {
            return;
        }
        // Only the index is stored, with the equipped bit cleared; for example, entry 130 is
        // stored as 2.
        state.CaravanItems = [.. state.CaravanItems, (byte)(entry & ItemIndexMask)];
    }

    /// <remarks>
    /// Closes the list over the removed slot the way <c>Caravan_RemoveItemFromCaravanItemsList_Loop</c>
    /// packs it. An out-of-range slot is a no-op.
    /// </remarks>
    public static void RemoveItemFromCaravan(BattleState state, int slot)
    {
        var items = state.CaravanItems;
        if (slot < 0 || slot >= items.Length)
        {
            return;
        }
        // The earlier range check keeps this length from going negative, since an empty list
        // rejects every slot. For example, [5,9,12] with slot 1 packs to [5,12].
        var packed = new byte[items.Length - 1];
        items.AsSpan(0, slot).CopyTo(packed);
        items.AsSpan(slot + 1).CopyTo(packed.AsSpan(slot));
        state.CaravanItems = packed;
    }

    /// <summary>
    /// <c>Caravan_PrintNameInListWithPortrait</c>: announce the line with the current caravan portrait —
    /// the astral follower's while its flag is set.
    /// </summary>
    internal static void SayWithPortrait(
        ServiceContext context,
        int line,
        IReadOnlyList<int>? names = null,
        long? number = null
    ) =>
        FieldText.Say(context, line, names, number, portrait: Portrait(context.State.Saved));

    /// <summary>The same announcement with no portrait (<c>Caravan_PrintTextInList</c>).</summary>
    internal static void SayInline(
        ServiceContext context,
        int line,
        IReadOnlyList<int>? names = null,
        long? number = null
    ) =>
        FieldText.Say(context, line, names, number, portrait: null);

    /// <summary>
    /// The portrait a caravan announcement rides: the astral follower's while its flag is set, the
    /// caravan's own otherwise.
    /// </summary>
    internal static int Portrait(BattleState state) =>
        GameFlags.Check(state, AstralFollowerFlag) ? 31 : 11;
}
