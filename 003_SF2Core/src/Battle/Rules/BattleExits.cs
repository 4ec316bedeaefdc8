using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Setup;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Field.Rules;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// How a battle ends (BattleCleanup_StartRoutine, prebattlefunctions.asm:64-226;
/// BATTLERESULT_*, macros.asm:112-116), for the three outcomes the disassembly
/// names. It does not dispatch what the cleanup routine alters on the overworld's
/// own memory. The results the field machine consumes are the target,
/// the cutscene to run, and where the party stands.
/// </summary>
public static class BattleExits
{
    /// <summary>
    /// The leader's index (macros.asm:265-268), whose facing the egress keeps.
    /// ConstructPartyMemberList is the only character construction in
    /// BattlePrep.asm, so the leader is always index 0.
    /// </summary>
    private const int Leader = 0;

    /// <summary>
    /// The flag scheme the field game uses (track-a/docs/flags.md, corroborated by
    /// Out.sym's FlagRanges block). BATTLE_COMPLETED_FLAGS_START, the battles
    /// section's own name in out.z80 (out.z80:10706-10723).
    /// </summary>
    private const int BattleUnlockedFlagsStart = 400;
    /// <summary>
    /// Each battle's completed flag sits 100 above its unlocked flag. For battle 4 the unlocked
    /// flag is 404 and the completed flag is 504.
    /// </summary>
    private const int BattleCompletedFlagsStart = 500;
    private const int UnlockedToCompleted = 100;

    /// <summary>
    /// Map ids the egress destinations name (Out.sym: MAP_Pacalon, MAP_Hassan,
    /// MAP_Bedoe, MAP_Polca, MAP_GalamInteriors, MAP_PacalonCastle).
    /// </summary>
    private const int MapPacalon = 2;
    private const int MapHassan = 9;
    private const int MapBedoe = 10;
    private const int MapPolca = 13;
    private const int MapGalamInteriors = 17;
    private const int MapPacalonCastle = 36;

    /// <summary>
    /// BattleCleanup_StartRoutine's battle checks (prebattlefunctions.asm:79-193),
    /// over the constants in list_BattleSceneTypes' column order.
    /// </summary>
    private const int BattleAmbushedByGalamSoldiers = 4;
    private const int BattlePolcaVillage = 13;
    private const int BattleVersusKraken = 16;
    private const int BattleToTarosShrine = 17;
    private const int BattlePacalon = 31;
    private const int BattleToMoun = 32;
    private const int BattleVersusGeshp = 38;
    private const int BattleToAncientShrine = 39;

    /// <summary>
    /// The victory path (textfunctions_1.asm:273-367): the leader's tile and facing
    /// off the grid as it stands, every living or immortal ally healed
    /// (ResetAlliesHP), the force reformed (RefreshForce), battle-specific
    /// joins (table_AfterBattleJoins), then the after-battle unlocked/completed flags
    /// and the cutscene chosen by whether the completed flag was already set
    /// (BattleCleanup_DoNotSetCompletedBattleFlag versus _RetreatFunctions). None of
    /// it touches the overworld's memory (see the class summary).
    /// </summary>
    /// <param name="leaderFacing">input_Direction, null when the field loop
    /// has none to pass.
    /// </param>
    public static BattleExit Victory(
        BattleState state, BattleExitData data, ImmutableArray<ItemDefinition> items,
        int? leaderFacing = null)
    {
        // This throws before anything is healed, flagged or moved, so calling it outside a battle
        // leaves the state untouched.
        int battle = Battle(state);
        AllyStart.HealLivingAndImmortalAllies(state, items);
        ForceMembership.UpdateForce(state);

        // The party is read after UpdateForce, so the leader tile comes from the force as it
        // stands once reformed.
        IReadOnlyList<int> members = BattleParty.Members(state);
        // An empty party throws after the heal and the force update have already been applied, but
        // before any flag changes.
        if (members.Count == 0)
            throw new NotSupportedException(
                "victory with an empty battle party: the ROM reads the first byte of a " +
                "list nothing filled (textfunctions_1.asm:298-304)");
        // Victory takes the leader from the party list, while Defeat always reads combatant index
        // 0.
        Combatant leader = BattlefieldGrid.CombatantAt(state, members[0]);
        // The grid position is offset by the battle area's origin and wrapped to a byte. Leader X
        // 5 with area X 12 gives map X 17, and a sum of 260 wraps to 4.
        int x = (leader.X + state.Area.X) & 0xFF;
        int y = (leader.Y + state.Area.Y) & 0xFF;

        AfterBattleScript script = AfterBattleCutscene(state, data, battle);
        // For battle 7 this clears flag 407 and sets flag 507.
        GameFlags.Clear(state, BattleUnlockedFlagsStart + battle);
        GameFlags.Set(state, BattleCompletedFlagsStart + battle);

        // The field party position is 1 on victory, 0 on either egress, and -1 on defeat except in
        // battle 4.
        return new BattleExit(
            BattleOutcome.Victory, battle,
            new MapPlacement(state.Map, x, y, leaderFacing),
            MapEntryCode: 1, RaftReset: null, script);
    }

    /// <summary>
    /// The defeat path (prebattlefunctions.asm:196-314): the unlocked flag tracking
    /// the completed one (UpdateBattleUnlockedFlag), the force reformed, the leader's
    /// hp restored and the gold halved. The egress then depends on the battle: 4
    /// clears its unlocked flag, sets its completed one, upgrades, and goes to map 17
    /// at the position GetEgressPositionForBattle gives; every other battle goes
    /// where GetEgressPositionForBattle says.
    /// </summary>
    /// <param name="randomBattles">list_RandomBattles, the only input the upgrade
    /// reads. Default (unset) when the session data was built without it.</param>
    public static BattleExit Defeat(
        BattleState state, BattleExitData data, ImmutableArray<int> randomBattles, int? egressMap)
    {
        int battle = Battle(state);
        UpdateBattleUnlockedFlag(state, battle);
        ForceMembership.UpdateForce(state);

        // Only the leader's hp is restored on defeat.
        Combatant leader = BattlefieldGrid.CombatantAt(state, 0);
        leader.Hp = leader.HpMax;
        // The shift halves gold rounding down: 101 becomes 50 and 1 becomes 0.
        state.Gold >>= 1;

        (MapPlacement position, RaftPlacement? raft) =
            GetEgressPositionForBattle(state, data, battle, egressMap);
        int fieldParty = -1;
        // Battle 4 is BattleAmbushedByGalamSoldiers, and 404 and 504 are its own unlocked and
        // completed flags. The egress position is computed first; only its map is replaced by 17
        // (MapGalamInteriors), and its coordinates and facing are kept.
        if (battle == 4)
        {
            GameFlags.Clear(state, 404);
            GameFlags.Set(state, 504);
            // Only battle 4 reaches UpgradeBattle, so every other defeat accepts a default
            // randomBattles.
            UpgradeBattle(state, randomBattles, battle);
            position = position with { Map = 17 };
            fieldParty = 0;
        }
        return new BattleExit(
            BattleOutcome.Defeat, battle, position, fieldParty, raft,
            AfterBattleScript.NotApplicable);
    }

    /// <summary>
    /// The egress route for a spell's effect (battlemagic.asm:158-165): the casting
    /// battle, the flags, and the position, over a force that already lost its mp.
    /// The spell's own mp cost (the dispatch cost step, battlefunctions.asm:424-448)
    /// comes off the caster before the egress; the Egress case takes it by spell
    /// entry, never by item.
    /// </summary>
    public static BattleExit Egress(
        BattleState state, int actor, BattleExitData data, SpellData spells, int? egressMap)
    {
        // The battle is read before the mp cost, so a missing battle throws with the caster's mp
        // unchanged.
        var battle = Battle(state);
        Combatant caster = BattlefieldGrid.CombatantAt(state, actor);
        // Only the low byte of ItemOrSpell selects the spell entry.
        var entry = new SpellEntry((byte)state.Scratch.Action.ItemOrSpell);
        int mpCost = spells.Find(entry).MpCost;
        caster.Mp = DerivedStats.DecreaseAndClampByte(caster.Mp, mpCost, caster.MpMax);
        return LeaveByEgress(state, data, battle, egressMap, EgressMethod.Spell);
    }

    /// <summary>
    /// The Angel Wing's egress (itemstats.asm:542-562): PrepareItemRemoval on the
    /// user's item slot, then the egress of EgressFromBattleMagic. The position is
    /// the same BattleExitData and map pointer the spell egress reads
    /// (battlemagic.asm:158-159), through the one routine that reads them, and the
    /// battle it stands on is the one the flags track (CURRENT_BATTLE).
    /// </summary>
    public static BattleExit AngelWing(
        BattleState state, int actor, BattleExitData data, ImmutableArray<ItemDefinition> items,
        int? egressMap)
    {
        int battle = Battle(state);
        int slot = state.Scratch.Action.ItemSlot;
        Combatant wielder = BattlefieldGrid.CombatantAt(state, actor);
        // The slot is checked before the item is removed, so an out-of-range slot throws with
        // nothing changed.
        if (slot < 0 || slot >= wielder.Items.Length)
            throw new NotSupportedException(
                $"the Angel Wing's item slot {slot} is outside the user's " +
                $"{wielder.Items.Length} slots: the ROM indexes past the item block " +
                "(itemstats.asm:542-562)");
        ItemsAndRewards.RemoveItemBySlot(state, actor, slot, items);
        return LeaveByEgress(state, data, battle, egressMap, EgressMethod.AngelWing);
    }

    private static BattleExit LeaveByEgress(
        BattleState state, BattleExitData data, int battle, int? egressMap, EgressMethod method)
    {
        // The unlocked flag is updated before GetEgressPositionForBattle, which may itself clear
        // flag 438 or 439 afterwards.
        UpdateBattleUnlockedFlag(state, battle);
        (MapPlacement position, RaftPlacement? raft) =
            GetEgressPositionForBattle(state, data, battle, egressMap);
        return new BattleExit(
            BattleOutcome.Egress, battle, position, MapEntryCode: 0, raft,
            AfterBattleScript.NotApplicable, EgressBy: method);
    }

    /// <summary>CURRENT_BATTLE, set by the dispatch (battlefunctions.asm:91-117).</summary>
    private static int Battle(BattleState state) =>
        state.Battle ?? throw new NotSupportedException(
            "a battle exit outside a battle (CURRENT_BATTLE is not set)");

    private static void UpdateBattleUnlockedFlag(BattleState state, int battle)
    {
        int completedFlag = BattleCompletedFlagsStart + battle;
        // This only ever clears, and only once the completed flag is set. For battle 13 it checks
        // 513 and clears 413.
        if (GameFlags.Check(state, completedFlag))
            GameFlags.Clear(state, completedFlag - UnlockedToCompleted);
    }

    /// <summary>UpgradeBattle (prebattlefunctions.asm:300-307).</summary>
    private static void UpgradeBattle(BattleState state, ImmutableArray<int> randomBattles, int battle)
    {
        // This check runs before Contains, so a missing list surfaces with this message.
        if (randomBattles.IsDefault)
            throw new NotSupportedException(
                "battle 4's defeat needs list_RandomBattles (UpgradeBattle), which the " +
                "session data was built without");
        // A battle not listed leaves every flag as it is.
        if (randomBattles.Contains(battle))
            GameFlags.Set(state, BattleCompletedFlagsStart + battle);
    }

    /// <summary>
    /// BattleCleanup_HandleAfterBattle's two cutscene paths (textfunctions_1.asm:311-376):
    /// the completed flag decides which after-battle script the field machine plays,
    /// and the battle's joiners are added (table_AfterBattleJoins) before it is chosen.
    /// </summary>
    private static AfterBattleScript AfterBattleCutscene(
        BattleState state, BattleExitData data, int battle)
    {
        // The flag is read before JoinForce and before the caller sets it, so it reflects the
        // state before this victory.
        bool alreadyCompleted = GameFlags.Check(state, BattleCompletedFlagsStart + battle);
        if (battle >= data.AfterBattleJoins.Length)
            throw new NotSupportedException(
                $"table_AfterBattleJoins has no entry for battle {battle}");
        // Joiners are added on every victory, whether first or repeated.
        ForceMembership.JoinForce(state, data.AfterBattleJoins[battle]);
        return alreadyCompleted ? AfterBattleScript.AlreadyCompleted : AfterBattleScript.NotRun;
    }

    /// <summary>
    /// GetEgressPositionForBattle (prebattlefunctions.asm:456-476). Battles 38 and
    /// 39's egress clears flag 438 / 439 first (lines 465-469). Battles 13, 16, 17,
    /// 31 and 32 go to their own destinations; every other battle goes to egressMap,
    /// the field map its caller passes.
    /// </summary>
    private static (MapPlacement Position, RaftPlacement? Raft) GetEgressPositionForBattle(
        BattleState state, BattleExitData data, int battle, int? egressMap)
    {
        // Flags 438 and 439 are the unlocked flags of battles 38 and 39 (400 plus the battle).
        // They are cleared on every defeat or egress from those battles.
        if (battle == BattleVersusGeshp)
            GameFlags.Clear(state, 438);
        if (battle == BattleToAncientShrine)
            GameFlags.Clear(state, 439);

        // A battle without its own destination passes egressMap through unchanged, including null.
        int? map = battle switch
        {
            BattleVersusKraken => MapPolca,
            BattleToTarosShrine => MapHassan,
            BattlePolcaVillage => MapBedoe,
            BattlePacalon => MapPacalonCastle,
            BattleToMoun => MapPacalon,
            _ => egressMap,
        };
        return Savepoints.GetSavepointForMap(state, data, map);
    }
}
