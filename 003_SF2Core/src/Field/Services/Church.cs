/*
 * Runs the church's service menu as a routine that talks to the player only through context.Emit
 * and context.Ask. Menu wraps Run, which greets the player, then loops on a four-way Diamond menu
 * and dispatches to Raise, Cure, Promote or Save until the player backs out or declines another
 * service. Each service reads and changes the saved BattleState, rescans the force through
 * ForceMembers before every pass, and checks the gold balance before it charges through
 * Gold.DecreaseGold. Promote hands each accepted promotion to DoPromotion and may use up a
 * matching item held by any member. Save returns an Outcome that either leaves the church or
 * suspends, and Run turns a suspend into an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Game;
using SF2.Core.Game.Rules;

namespace SF2.Core.Field.Services;

/// <summary>
/// The field church — <c>ChurchMenu</c> (churchactions_1.asm:5-20). The Diamond
/// opens on UP: UP raises the dead, LEFT cures, RIGHT promotes, DOWN saves; backing
/// out leaves the church. RAISE, CURE and PROMOTE scan the FORCE in party order.
/// The SAVE's second answer suspends to the WITCH screen (<c>WitchSuspend</c>,
/// :552-558), which no session implements, so it surfaces as a
/// <see cref="NotSupportedException"/>.
/// </summary>
public static class Church
{
    /// <summary><c>ChurchMenu</c> — the whole Diamond routine (churchactions_1.asm:9-19).</summary>
    public static ServiceRoutine Menu(BattleData data)
    {
        // The null check runs when the routine is built, so a missing BattleData fails here rather
        // than later, when the closure first runs.
        ArgumentNullException.ThrowIfNull(data);
        return new ServiceRoutine(context => Run(context, data));
    }

    private static void Run(ServiceContext context, BattleData data)
    {
        // Raise and Cure only need the saved battle state, while Promote and Save take the whole
        // GameState because they touch EgressMap and call DoPromotion.
        GameState state = context.State;
        BattleState saved = state.Saved;
        context.Emit(new MessageShown(Welcome));
        for (;;)
        {
            // The menu opens with UP highlighted, and a null Choice means the player backed out of
            // the Diamond.
            DiamondMenuAnswer answer = context.Ask(new DiamondMenuQuestion(DiamondMenu.Church, DiamondChoice.Up));
            // Any choice other than null, Up, Left or Right falls to Save, so DOWN and any further
            // DiamondChoice value both record the game.
            Outcome outcome = answer.Choice switch
            {
                null => Outcome.ExitMenu,
                DiamondChoice.Up => Raise(context, saved, data),
                DiamondChoice.Left => Cure(context, saved, data),
                DiamondChoice.Right => Promote(context, state, data),
                _ => Save(context, state),
            };
            // Only Save can return Suspend, and only after the player has already saved and then
            // answered no to continuing.
            if (outcome == Outcome.Suspend)
                throw new NotSupportedException(
                    "ChurchMenu: the SAVE's second answer suspends to the witch screen " +
                    "(churchactions_1.asm:552-558, WitchSuspend); no session in F-19 " +
                    "implements the suspend");
            // ExitMenu comes from a back-out or from saving and choosing to continue, and both end
            // with the farewell and no AnotherDesire prompt.
            if (outcome == Outcome.ExitMenu)
            {
                context.Emit(new MessageShown(Farewell));
                return;
            }
            context.Emit(new MessageShown(AnotherDesire));
            // Every service that returns AnotherDesire leads here, and a "no" ends the visit the
            // same way a back-out does.
            if (!context.Ask(new YesNoQuestion()).Yes)
            {
                context.Emit(new MessageShown(Farewell));
                return;
            }
        }
    }

    /// <summary><c>Menu_Raise_Dead</c> (churchactions_1.asm:22-140).</summary>
    private static Outcome Raise(ServiceContext context, BattleState saved, BattleData data)
    {
        PromotionData promotions = data.Classes.Promotions;
        context.Emit(new MessageShown(InvestigateAllOfYou));
        int dead = 0;
        // ForceMembers returns a fresh list, so the loop keeps iterating even if a later
        // UpdateForce rewrites Scratch.Targets.
        foreach (int member in ForceMembers(saved))
        {
            Combatant fallen = BattlefieldGrid.CombatantAt(saved, member);
            // A member counts as dead at zero or negative HP, and the living are skipped without
            // any message.
            if (fallen.Hp > 0) continue;
            dead++;
            context.Emit(new MessageShown(IsExhausted, new[] { member }));
            // Level 12 in a regular base class costs 120 gold. Any class missing from
            // RegularBaseClasses adds 200, so the same level costs 320. The long type keeps the
            // product from overflowing before the comparison with Gold.
            long cost = fallen.Level * 10L;
            if (IndexIn(promotions.RegularBaseClasses, ClassOf(fallen)) < 0) cost += 200;
            context.Emit(new MessageShown(RecallTheSoul, Number: cost));
            if (!context.Ask(new YesNoQuestion()).Yes)
            {
                context.Emit(new MessageShown(YouDontNeedMyHelp));
                // A decline moves on to the next fallen member instead of ending the scan.
                continue;
            }
            // Unlike Cure, running short here only skips this member, so a cheaper revival further
            // down the party is still offered.
            if (saved.Gold < cost) { context.Emit(new MessageShown(CantAffordIt)); continue; }
            Gold.DecreaseGold(saved, (uint)cost);
            // ReviveHp and HpMax are passed together, so the clamp keeps the restored HP at or
            // below the member's maximum.
            fallen.Hp = DerivedStats.IncreaseAndClampWord(fallen.Hp, ReviveHp, fallen.HpMax);
            context.Emit(new MessageShown(IsRevived, new[] { member }));
        }
        // The "nobody is dead" line appears only when no member had HP of 0 or less, not when
        // every offer was declined.
        if (dead == 0) context.Emit(new MessageShown(NobodyIsDead));
        return Outcome.AnotherDesire;
    }

    /// <summary><c>Menu_Cure</c> (churchactions_1.asm:143-383).</summary>
    private static Outcome Cure(ServiceContext context, BattleState saved, BattleData data)
    {
        ImmutableArray<ItemDefinition> items = data.Items;
        context.Emit(new MessageShown(InvestigateAllOfYou));

        // Cure makes three separate passes, poison, then stun, then curse, each with its own scan,
        // count and "nobody" message.
        int poisoned = 0;
        foreach (int member in ForceMembers(saved))
        {
            Combatant ill = BattlefieldGrid.CombatantAt(saved, member);
            if (!ill.Status.Poison) continue;
            poisoned++;
            context.Emit(new MessageShown(IsPoisoned, new[] { member }));
            const long cost = 10;
            context.Emit(new MessageShown(ButICanTreatYou, Number: cost));
            if (!context.Ask(new YesNoQuestion()).Yes) { context.Emit(new MessageShown(YouDontNeedMyHelp)); continue; }
            // Running short with break ends this ailment's pass for the remaining members, but the
            // next pass still runs.
            if (saved.Gold < cost) { context.Emit(new MessageShown(CantAffordIt)); break; }
            Gold.DecreaseGold(saved, (uint)cost);
            // The record with-expression clears only Poison and leaves every other status flag as
            // it was.
            ill.Status = ill.Status with { Poison = false };
            context.Emit(new MessageShown(IsNoLongerPoisoned, new[] { member }));
        }
        if (poisoned == 0) context.Emit(new MessageShown(NobodyIsPoisoned));

        int stunned = 0;
        foreach (int member in ForceMembers(saved))
        {
            Combatant paralyzed = BattlefieldGrid.CombatantAt(saved, member);
            if (!paralyzed.Status.Stun) continue;
            stunned++;
            context.Emit(new MessageShown(IsParalyzed, new[] { member }));
            const long cost = 20;
            context.Emit(new MessageShown(ButICanTreatYou, Number: cost));
            if (!context.Ask(new YesNoQuestion()).Yes) { context.Emit(new MessageShown(YouDontNeedMyHelp)); continue; }
            // The paralysis pass uses the same break on a short balance, with the fixed cost of
            // 20.
            if (saved.Gold < cost) { context.Emit(new MessageShown(CantAffordIt)); break; }
            Gold.DecreaseGold(saved, (uint)cost);
            paralyzed.Status = paralyzed.Status with { Stun = false };
            context.Emit(new MessageShown(IsNoLongerParalyzed, new[] { member }));
        }
        if (stunned == 0) context.Emit(new MessageShown(NobodyIsParalyzed));

        int cursed = 0;
        foreach (int member in ForceMembers(saved))
        {
            Combatant hexed = BattlefieldGrid.CombatantAt(saved, member);
            if (!hexed.Status.Curse) continue;
            cursed++;
            context.Emit(new MessageShown(IsCursed, new[] { member }));
            long cost = 0;
            // The slot scan assumes held items fill slots 0 through held-1, because HeldCount
            // counts non-empty slots rather than finding the last one.
            int held = HeldCount(hexed);
            for (int slot = held - 1; slot >= 0; slot--)
            {
                ItemSlot entry = hexed.Items[slot];
                if (!items[entry.Item].IsCursed) continue;
                // Each cursed held item adds a quarter of its price, rounded down. Cursed items
                // priced 1000 and 600 give 250 + 150 = 400. A cursed member holding no cursed item
                // is quoted 0 and always passes the gold check.
                cost += items[entry.Item].Price >> 2;
            }
            context.Emit(new MessageShown(ButICanTreatYou, Number: cost));
            if (!context.Ask(new YesNoQuestion()).Yes) { context.Emit(new MessageShown(YouDontNeedMyHelp)); continue; }
            if (saved.Gold < cost) { context.Emit(new MessageShown(CantAffordIt)); break; }
            Gold.DecreaseGold(saved, (uint)cost);
            // The curse is handled by this Inventory call rather than by clearing Status.Curse
            // directly, as the poison and stun passes do.
            Inventory.UnequipAllItemsIfNotCursed(saved, member, items);
            context.Emit(new MessageShown(IsNoLongerCursed, new[] { member }));
        }
        if (cursed == 0) context.Emit(new MessageShown(NobodyIsCursed));
        return Outcome.AnotherDesire;
    }

    /// <summary><c>Menu_Promote</c> (churchactions_1.asm:385-552).</summary>
    private static Outcome Promote(ServiceContext context, GameState state, BattleData data)
    {
        BattleState saved = state.Saved;
        ImmutableArray<ItemDefinition> items = data.Items;
        PromotionData promotions = data.Classes.Promotions;
        context.Emit(new MessageShown(InvestigateAllOfYou));

        // The eligibility pass applies the same two tests used below, a regular base class and
        // level 20 or higher, only to decide whether to open the picker at all.
        int eligible = 0;
        foreach (int member in ForceMembers(saved))
        {
            Combatant candidate = BattlefieldGrid.CombatantAt(saved, member);
            if (IndexIn(promotions.RegularBaseClasses, ClassOf(candidate)) < 0) continue;
            if (candidate.Level < ClassMonk) continue;
            eligible++;
        }
        if (eligible == 0)
        {
            context.Emit(new MessageShown(NobodyCanBePromoted));
            return Outcome.AnotherDesire;
        }

        // This loop ends only when the player backs out of the member picker, so after each
        // promotion or refusal the "who to promote" question is asked again.
        for (;;)
        {
            context.Emit(new MessageShown(WhoToPromote));
            int? picked = PickMember(context, saved);
            if (picked is not int member) { context.Emit(new MessageShown(ImWrong)); return Outcome.AnotherDesire; }
            Combatant combatant = BattlefieldGrid.CombatantAt(saved, member);
            int current = ClassOf(combatant);
            int regular = IndexIn(promotions.RegularBaseClasses, current);
            // The failed tests use continue, so the player is asked for another member instead of
            // being sent back to the Diamond.
            if (regular < 0) { context.Emit(new MessageShown(BetterRemainTheCurrentClass, new[] { member })); continue; }
            if (combatant.Level < ClassMonk) { context.Emit(new MessageShown(NeedsMoreExperience, new[] { member })); continue; }
            context.Emit(new MessageShown(WantsToBePromoted, new[] { member }));
            if (!context.Ask(new YesNoQuestion()).Yes) { context.Emit(new MessageShown(ImWrong)); continue; }

            // A special base class must also be a regular base class, because the regular test
            // above has already passed.
            int special = IndexIn(promotions.SpecialBaseClasses, current);
            if (special >= 0)
            {
                int item = promotions.SpecialPromotionItems[special];
                (int ally, int slot, int entry)? held = FindPromotionItem(saved, item);
                if (held is var found && found is not null)
                {
                    int promoted = promotions.SpecialPromotedClasses[special];
                    context.Emit(new MessageShown(CanBePromotedWithItem, new[] { member, promoted, found.Value.entry }));
                    context.Emit(new MessageShown(Ok));
                    if (context.Ask(new YesNoQuestion()).Yes)
                    {
                        if (promoted == ClassSorc)
                        {
                            context.Emit(new MessageShown(LosesAllSpells, new[] { member }));
                            // Declining the spell-loss warning returns to member selection and
                            // skips the regular promotion offer below.
                            if (!context.Ask(new YesNoQuestion()).Yes) continue;
                        }
                        // The item is removed before DoPromotion runs, using the holder and slot
                        // reported by FindPromotionItem.
                        Inventory.RemoveItemBySlot(saved, found.Value.ally, found.Value.slot, items);
                        DoPromotion(context, state, data, member, current, promoted);
                        continue;
                    }
                    // Refusing the item promotion, or having no such item, falls through to the
                    // regular promotion offer.
                    context.Emit(new MessageShown(Then));
                }
            }
            int promotedClass = promotions.RegularPromotedClasses[regular];
            context.Emit(new MessageShown(CanBePromoted, new[] { member, promotedClass }));
            if (!context.Ask(new YesNoQuestion()).Yes) continue;
            DoPromotion(context, state, data, member, current, promotedClass);
        }
    }

    /// <summary><c>DoPromotion</c> (churchactions_1.asm:554-663).</summary>
    private static void DoPromotion(
        ServiceContext context, GameState state, BattleData data, int member, int currentClass, int newClass)
    {
        BattleState saved = state.Saved;
        ImmutableArray<ItemDefinition> items = data.Items;
        Combatant combatant = BattlefieldGrid.CombatantAt(saved, member);
        // The Rite message gets the old class, the member and the new class, in that order.
        context.Emit(new MessageShown(Rite, new[] { currentClass, member, newClass }));
        // Class is assigned before Force.Promote is called, and Level and Exp are reset only after
        // the promotion message.
        combatant.Class = newClass;
        Force.Promote(saved, member, data);
        if (newClass == ClassSorc)
        {
            // All four spell slots are overwritten with the same entry, and then Dao is learned,
            // so the earlier spells are not kept.
            for (int spell = 0; spell < SpellSlots; spell++) combatant.Spells[spell] = new SpellSlot(63, 1);
            LevelUp.LearnSpell(combatant, new SpellEntry(SpellDao));
        }
        if (newClass == ClassMonk || newClass == ClassNinja)
        {
            // The slot is -1 when no weapon is equipped, and then nothing changes.
            int weapon = ItemMenuActions.EquippedSlot(combatant, items, EquipKind.Weapon);
            if (weapon != -1)
            {
                combatant.Items[weapon] = combatant.Items[weapon] with { Equipped = false };
                // Stats are recomputed only when a weapon was actually unequipped.
                DerivedStats.UpdateCombatantStats(saved, member, items);
            }
        }
        context.Emit(new MessageShown(WasPromoted, new[] { member, newClass }));
        combatant.Level = 1;
        combatant.Exp = 0;
    }

    /// <summary>
    /// The found promotion item — its holder, its slot, and the entry itself (the
    /// Rite prints the item over the new class) — churchactions_1.asm:466-506. The
    /// scan runs the FORCE in party order, each holder's slots last first; an entry
    /// matches when its low byte is the promotion item.
    /// </summary>
    private static (int Ally, int Slot, int Entry)? FindPromotionItem(BattleState saved, int promotionItem)
    {
        foreach (int ally in ForceMembers(saved))
        {
            Combatant combatant = BattlefieldGrid.CombatantAt(saved, ally);
            int held = HeldCount(combatant);
            // An empty inventory is skipped before the last-first slot walk.
            if (held == 0) continue;
            for (int slot = held - 1; slot >= 0; slot--)
            {
                int entry = ItemEntry.Word(combatant.Items[slot]);
                // Only the low byte of the entry is compared, but the whole word is returned so
                // the promotion message can print the item.
                if ((entry & 0xFF) == promotionItem) return (ally, slot, entry);
            }
        }
        return null;
    }

    /// <summary><c>Menu_Save</c> (churchactions_1.asm:526-552).</summary>
    private static Outcome Save(ServiceContext context, GameState state)
    {
        context.Emit(new MessageShown(MayIRecordYourAdventure));
        if (!context.Ask(new YesNoQuestion()).Yes)
        {
            context.Emit(new MessageShown(YouDontNeedMyHelp));
            return Outcome.AnotherDesire;
        }
        // The egress map is set to the current map before the save is requested, so the
        // SaveRequested event sees the updated state.
        state.EgressMap = state.Saved.Map;
        GameFlags.Set(state.Saved, FirstSaveFlag);
        context.Emit(new SaveRequested());
        context.Emit(new MessageShown(LightAllowsResume));
        context.Emit(new MessageShown(WillYouContinue));
        // Yes to continuing leaves the church through ExitMenu, and no leads to the rest message
        // and a suspend.
        if (context.Ask(new YesNoQuestion()).Yes) return Outcome.ExitMenu;
        context.Emit(new MessageShown(TakeARest));
        return Outcome.Suspend;
    }

    /// <summary><c>Menu_Scan_Force</c> (Code_20CA68.asm:86-125): the members, in party position order.</summary>
    private static IReadOnlyList<int> ForceMembers(BattleState saved)
    {
        // UpdateForce refreshes Scratch.Targets first, and the members are copied out so the
        // caller's list stays fixed while that buffer changes.
        ForceMembership.UpdateForce(saved);
        var members = new List<int>();
        members.AddRange(from ally in saved.Scratch.Targets select (int)ally);
        return members;
    }

    /// <summary>
    /// <c>Menu_Pick_Force_Member</c> (Code_20CA68.asm:130-165): the picked member,
    /// or <c>null</c> when B backs out.
    /// </summary>
    private static int? PickMember(ServiceContext context, BattleState saved)
    {
        ForceMembership.UpdateForce(saved);
        int[] members = (from ally in saved.Scratch.Targets select (int)ally).ToArray();
        // The picker shows the main members page with the Use action, and its Member is null when
        // the player backs out.
        return context.Ask(new MembersListQuestion(MembersListPage.Main, members, ItemAction.Use)).Member;
    }

    /// <summary>A combatant's class — only allies, the members of a force, have one.</summary>
    private static int ClassOf(Combatant combatant) =>
        combatant.Class ?? throw new ArgumentException(
            $"combatant {combatant.Index} has no class: only allies are in a force");

    /// <summary>
    /// The value is cast to byte before the search, and the result is -1 when the value is absent,
    /// which callers test with &lt; 0.
    /// </summary>
    private static int IndexIn(ImmutableArray<byte> section, int value) => section.IndexOf((byte)value);

    /// <summary>The held items — every slot but the 127 empty byte (churchactions_1.asm:170).</summary>
    private static int HeldCount(Combatant combatant) => combatant.Items.Count(held => held.Item != ItemEntryNothing);

    /// <summary>churchactions_1.asm:10-16 — the greeting and the prompts.</summary>
    public const int Welcome = 110;
    /// <summary>
    /// Shown on every way out of Run except the suspend.
    /// </summary>
    public const int Farewell = 113;
    /// <summary>
    /// Asked after every service that returns AnotherDesire.
    /// </summary>
    public const int AnotherDesire = 112;
    /// <summary>The Scan_Force message.</summary>
    public const int InvestigateAllOfYou = 118;
    public const int IsExhausted = 129;
    public const int RecallTheSoul = 130;
    /// <summary>The declines.</summary>
    public const int YouDontNeedMyHelp = 124;
    /// <summary>The can't-afford.</summary>
    public const int CantAffordIt = 125;
    public const int IsRevived = 131;
    public const int NobodyIsDead = 128;
    public const int IsPoisoned = 121;
    /// <summary>
    /// The shared price prompt for all three cures, with the cost passed as Number.
    /// </summary>
    public const int ButICanTreatYou = 123;
    public const int IsNoLongerPoisoned = 126;
    public const int NobodyIsPoisoned = 119;
    public const int IsParalyzed = 132;
    public const int IsNoLongerParalyzed = 133;
    public const int NobodyIsParalyzed = 134;
    public const int IsCursed = 122;
    public const int IsNoLongerCursed = 127;
    public const int NobodyIsCursed = 120;
    public const int NobodyCanBePromoted = 135;
    public const int WhoToPromote = 136;
    public const int ImWrong = 137;
    public const int NeedsMoreExperience = 138;
    public const int WantsToBePromoted = 139;
    public const int Rite = 140;
    public const int WasPromoted = 141;
    public const int BetterRemainTheCurrentClass = 142;
    public const int CanBePromotedWithItem = 143;
    public const int Then = 144;
    /// <summary>The warning before a promotion to SORC.</summary>
    public const int LosesAllSpells = 145;
    public const int CanBePromoted = 146;
    public const int Ok = 147;
    /// <summary>
    /// The four Save messages in the order Save shows them: the offer, then after saving the resume
    /// note, the continue question and the rest message.
    /// </summary>
    public const int MayIRecordYourAdventure = 114;
    public const int LightAllowsResume = 115;
    public const int WillYouContinue = 116;
    public const int TakeARest = 117;
    /// <summary>The HP a revived member gets back.</summary>
    private const int ReviveHp = 200;

    /// <summary>The SORC class.</summary>
    private const int ClassSorc = 18;
    /// <summary>The MONK class; its number is also the promotion level.</summary>
    private const int ClassMonk = 20;
    /// <summary>The NINJA class.</summary>
    private const int ClassNinja = 27;
    /// <summary>SPELL_DAO — the SORC's new spell.</summary>
    private const int SpellDao = 29;
    /// <summary>SPELLS_PER_SPELLSET — {63, 1} four times.</summary>
    private const int SpellSlots = 4;
    /// <summary>The empty item entry.</summary>
    private const int ItemEntryNothing = 127;
    /// <summary>The flag set on saving.</summary>
    private const int FirstSaveFlag = 399;

    /// <summary>How a menu choice ends (churchactions_1.asm:552-558).</summary>
    private enum Outcome { AnotherDesire, ExitMenu, Suspend }
}
