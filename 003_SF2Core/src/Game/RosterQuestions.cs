using System.Collections.Generic;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;

namespace SF2.Core.Game
{
    /// <summary>
    /// Members-list screen: Page is the list page shown, Members the roster
    /// indices listed in order, Action the item action being carried out,
    /// and Item the item it concerns, if any.
    /// </summary>
    public sealed record MembersListQuestion(
        MembersListPage Page,
        IReadOnlyList<int> Members,
        ItemAction Action = ItemAction.Use,
        int? Item = null)
        : Question<MembersListAnswer>;

    /// <summary>Members-list answer: the picked member, with an optional
    /// item slot and spell; all empty when the screen was cancelled.</summary>
    public sealed record MembersListAnswer(
        int? Member,
        int? ItemSlot = null,
        SpellSlot? Spell = null)
        : Answer
    {
        /// <summary>
        /// One shared instance, created once and returned on every access, with member, item slot
        /// and spell all null. Since records compare by value, any answer built with all three
        /// fields null equals this one, so an equality check against Cancelled cannot tell a
        /// cancelled screen from another all-empty answer. A member with no item slot or spell is
        /// not equal to it.
        /// </summary>
        public static MembersListAnswer Cancelled { get; } = new MembersListAnswer(null, null, null);
    }

    /// <summary>
    /// Equip-menu sub-screen. Member is the roster member being equipped and
    /// Kind the kind of equipment shown. Entries are the right pane's rows in
    /// pane order; Equipped is the 0-based row of the equipped entry, if any.
    /// </summary>
    public sealed record EquipMenuQuestion(
        int Member,
        EquipKind Kind,
        IReadOnlyList<EquipEntry> Entries,
        int? Equipped)
        : Question<EquipMenuAnswer>;

    /// <summary>Equip-menu sub-screen answer: the diamond choice, or
    /// nothing when the presentation walked away.</summary>
    public sealed record EquipMenuAnswer(DiamondChoice? Choice) : Answer;

    /// <summary>
    /// Shop screen's IN GOODS sub-screen: pick a kind to sell. Items are
    /// rows in displayed order.
    /// </summary>
    public sealed record ShopScreenQuestion(IReadOnlyList<int> Items) : Question<ShopScreenAnswer>;

    /// <summary>Shop screen answer. Position names the picked kind's item
    /// position; absent when nothing was picked.</summary>
    public sealed record ShopScreenAnswer(int? Position) : Answer;

    /// <summary>
    /// Name-ally question: Ally is the roster index of the ally being named.
    /// </summary>
    public sealed record NameAllyQuestion(int Ally) : Question<NameAllyAnswer>;

    /// <summary>Name-ally answer: the entered name; absent when the player
    /// backed out of the screen.</summary>
    public sealed record NameAllyAnswer(string? Name) : Answer;
}
