using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Game.Rules;

namespace SF2.Core.Game.Caravan;

/// <summary>
/// Who is in the caravan, in and out of the battle party: <c>Caravan_MemberJoin</c> and
/// <c>Caravan_MemberPurge</c>.
/// </summary>
public static class CaravanParty
{
    /// <summary>
    /// <c>PLAYER_MAXAMOUNT</c>: the force's twelve.
    /// </summary>
    private const int ForceMaxSize = 12;

    /// <summary>
    /// <c>MainChar_BattleForceIndex</c>: the leader's slot.
    /// </summary>
    private const int Leader = 0;

    /// <summary>
    /// <c>Caravan_MemberJoin</c>: the reserve joins the battle party, dead members counted — with
    /// confirmation; with 12 already in, the battle party offers one to trade back. A menu backout at
    /// either step says line 4.
    /// </summary>
    public static void Join(ServiceContext context)
    {
        // Each pass re-reads both lists because the previous pass may have moved a member. The
        // loop ends only on an empty reserve or a backout from the first pick.
        while (true)
        {
            var reserve = CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.Reserve);
            if (reserve.Count == 0)
            {
                // Caravan_ListEmpty: line 18's "with portrait" stage.
                CaravanList.SayWithPortrait(context, 18);
                return;
            }

            CaravanList.SayWithPortrait(context, 15);
            var pick = context.Ask<MembersListAnswer>(new MembersListQuestion(MembersListPage.Caravan, reserve));
            // A null member is the menu backout.
            if (pick.Member is not { } member)
            {
                ChangedYourMind(context);
                return;
            }

            // A dead member costs one confirmation, line 19 without a portrait.
            if (context.State.Saved.Combatants[member].Hp == 0)
            {
                CaravanList.SayInline(context, 19, [member]);
                if (!context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes)
                {
                    // Declining the confirmation goes back to the reserve list instead of leaving
                    // the screen.
                    continue;
                }
            }

            var battleParty = CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.BattleParty);
            // Below twelve the pick joins directly; at twelve someone has to leave first.
            if (battleParty.Count < ForceMaxSize)
            {
                SF2.Core.Battle.Rules.ForceMembership.JoinBattleParty(context.State.Saved, member);
                CaravanList.SayWithPortrait(context, 21, [member]);
                continue;
            }

            CaravanList.SayWithPortrait(context, 23);
            var back = context.Ask<MembersListAnswer>(
                new MembersListQuestion(MembersListPage.Caravan, battleParty));
            if (back.Member is not { } outgoing)
            {
                ChangedYourMind(context);
            }
            else if (outgoing == Leader)
            {
                // The leader can never be traded out; nothing changes and the reserve list comes
                // back.
                CaravanList.SayWithPortrait(context, 20);
            }
            else
            {
                // The outgoing member's leave, then the incoming one's join.
                SF2.Core.Battle.Setup.AllyStart.LeaveBattleParty(context.State.Saved, outgoing);
                // Joining only after the leave keeps the battle party at twelve at most.
                SF2.Core.Battle.Rules.ForceMembership.JoinBattleParty(context.State.Saved, member);
                CaravanList.SayWithPortrait(context, 17, [outgoing, member]);
            }
        }
    }

    /// <summary>
    /// <c>Caravan_MemberPurge</c>: a battle-party member goes back to the reserve.
    /// </summary>
    public static void Purge(ServiceContext context)
    {
        // This repeats until the list empties or the player backs out.
        while (true)
        {
            var battleParty = CaravanList.Members(context.State.Saved, CaravanList.MemberGroup.BattleParty);
            if (battleParty.Count == 0)
            {
                // An empty list returns with no line at all.
                return;
            }

            CaravanList.SayWithPortrait(context, 16);
            var pick = context.Ask<MembersListAnswer>(
                new MembersListQuestion(MembersListPage.Caravan, battleParty));
            if (pick.Member is not { } member)
            {
                ChangedYourMind(context);
                return;
            }
            else if (member == Leader)
            {
                // The leader can't be sent to the reserve; the loop offers the list again
                // unchanged.
                CaravanList.SayWithPortrait(context, 20);
            }
            else
            {
                SF2.Core.Battle.Setup.AllyStart.LeaveBattleParty(context.State.Saved, member);
                CaravanList.SayWithPortrait(context, 22, [member]);
            }
        }
    }

    // Line 4, no portrait (Caravan_Message_MemberChangedYourMind's PrintTextInList).
    private static void ChangedYourMind(ServiceContext context) =>
        CaravanList.SayInline(context, 4);
}
