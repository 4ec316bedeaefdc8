using System;
using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Bundles the battle data, land-effect table and support tables that the support and healing
/// passes read.
/// </summary>
public sealed record AiSupportData(BattleData Battle, LandEffectTable LandEffects, AiSupportTables Tables);

/// <summary>
/// ROM 0x23c7c (aiCommand_Support). A combatant with a healing/support spell or
/// healing item moves into range to cast it. The support-spell dispatch (Dispel,
/// Muddle 2) and the item/spell healing pass are separate entry points.
/// </summary>
public static class AiSupport
{
	/// <summary>
	/// MP floors for Heal, Aura and the level-1 upgrade of the healing pass; they are separate from
	/// the MP costs in the spell table.
	/// </summary>
	private const int MinMpHeal1 = 3, MinMpAura1 = 7, MinMpHeal3 = 11;
	private const int ItemNothing = 0x7F;
	private const int ItemHealingRain = 8;
	private const int ItemIndexMask = 0x7F;
	private const int ItemNoUseSpell = 0xFF;
	private const int SpellNothing = 0x3F;
	private const int SpellIndexMask = 0x3F;
	private const int SpellHeal = 0;
	private const int SpellAura = 1;
	private const int SpellDispel = 6;             // entry index
	private const int SpellMuddleLevel2 = 0x47;    // spell entry byte: Muddle lv2
	private const int ActionCastSpell = 1, ActionUseItem = 2, ActionStay = 3;
	private const byte EndOfString = 0xFF;
	private const int EnemiesStart = 0x80;
	// num7/num9 of aiCommand_Support: ally loop count and enemy slot count.
	private const int AllyCount = 30, EnemyCount = 32;
	// OR-mask values the healing-pass critical check compares against
	// (cmp #$0D / #$0E at 0x23d69).
	private const int AiCommandSetCritical = 13, AiCommandSetLeader = 14;

	/// <summary>
	/// aiCommand_Support: move the combatant into range to cast a support
	/// spell (Dispel, Muddle 2).
	/// </summary>
	public static bool Support(BattleState state, AiSupportData data, int casterWord)
	{
		var scratch = RequireScratch(state);
		// The low byte of the word is the combatant index; the higher bits are dropped.
		int caster = casterWord & ItemNoUseSpell;
		// Only an enemy caster that is not confused may look for a support target.
		if (!BattlefieldGrid.IsEnemy(casterWord) || Targeting.IsConfused(Of(state, caster)))
		{
			Stay(state);
			return false;
		}

		// ── Support-spell dispatch (0x23c92-0x23cf9) ────────────────────────
		int supportSpell = GetNextSupportSpell(state, data.Battle, caster) ?? SpellNothing;
		// 0x47 is SpellMuddleLevel2. A caster with no support spell gets SpellNothing here and
		// stays.
		if (supportSpell != 0x47 && supportSpell != SpellDispel)
		{
			Stay(state);
			return false;
		}
		var spellEntry = data.Battle.Spells.Find(new SpellEntry((byte)supportSpell));
		// MP and cost compare as signed bytes, so an MP of 0x80 or above reads as negative and the
		// caster stays.
		if ((sbyte)Of(state, caster).Mp < (sbyte)spellEntry.MpCost)
		{
			Stay(state);
			return false;
		}

		// Occupancy has to be set before BuildMovementArrays reads the grid; the enemy flags are
		// cleared only after the arrays exist.
		BattlefieldOccupancy.UpdateOccupiedByAllies(state, set: true);
		var (moveTotal, casterX, casterY) = InitializeMovementArrays(state, data, caster);
		BattlefieldMovement.BuildMovementArrays(state.Scratch.TotalMoveCostGrid,
			state.Scratch.MovableGrid, state.Scratch.Terrain, state.Scratch.MoveCosts,
			moveTotal, casterX, casterY);
		BattlefieldOccupancy.UpdateOccupiedByEnemies(state, set: false);

		BattlefieldRanges.BuildTargetsArray(state, false);

		PrioritizeForSupportSpell(state, data, caster, supportSpell);

		int targetCount = scratch.SpellTargetCount;
		if (targetCount == 0)
		{
			Stay(state);
			return false;
		}
		// The dispatch picks the target with the highest priority value.
		int bestPriority = 0;
		int bestTarget = ItemNoUseSpell;
		for (int i = 0; i < targetCount; i++)
		{
			int priority = scratch.SpellPriorities[i];
			// Equal priorities do not skip, so the last of a tie wins: priorities [3, 5, 5] pick
			// index 2.
			if ((sbyte)priority < (sbyte)bestPriority)
				continue;
			bestTarget = scratch.SpellTargets[i];
			bestPriority = priority;
		}
		// Reached only when every priority is 0x80 or above.
		if (bestTarget == ItemNoUseSpell)
		{
			Stay(state);
			return false;
		}

		state.Scratch.Action = state.Scratch.Action with
		{
			Type = ActionCastSpell, ItemOrSpell = supportSpell, Target = bestTarget
		};

		// DetermineAttackPosition reads this rebuilt targets array, so it has to be rebuilt first.
		BattlefieldRanges.BuildTargetsArrayWithAllCombatants(state);
		var targetC = Of(state, bestTarget);
		var attackPos = Targeting.DetermineAttackPosition(state.Scratch,
			(byte)targetC.X, (byte)targetC.Y, spellEntry.MaxRange, spellEntry.MinRange);
		if (attackPos.IsNone)
		{
			Stay(state);
			return false;
		}
		AiMovement.BuildMoveStringForAi(state, (int)attackPos.X, (int)attackPos.Y);
		return true;
	}

	/// <summary>
	/// The support-spell priority pass (0x23cfe). Dispel Effect and Muddle 2 are
	/// implemented: for each candidate position of the combatant, count the
	/// combatants the spell reaches that could act or be healed.
	/// </summary>
	private static void PrioritizeForSupportSpell(
		BattleState state, AiSupportData data, int caster, int spell)
	{
		var scratch = RequireScratch(state);
		// ROM 0x23cfe/0x23d2b: bset #7 of playerOrEnemySlot only. $3f is not a
		// checked class here: Dispel == 6 and Muddle == 0x47, so the masked
		// compare equals the whole-byte compare and only $06/$47 dispatch.
		bool isDispel = spell == SpellDispel;
		bool isMuddle = spell == SpellMuddleLevel2;
		if (!isDispel && !isMuddle)
			throw new NotSupportedException(
				$"aiCommand_Support priority for spell entry 0x{spell:X2}: only Dispel 1 and Muddle 2 are implemented");

		// Fills SpellTargets and SpellTargetCount with the combatants the spell can reach.
		Targeting.GetTargetsReachableBySpell(state, data.Battle, caster, spell);
		int targetCount = scratch.SpellTargetCount;
		if (targetCount == 0)
			return;

		for (int i = 0; i < targetCount; i++)
		{
			// Each call overwrites Targets with this candidate's area list, which the priority
			// below reads at once.
			Targeting.PopulateTargetsList(state, data.Battle, scratch.SpellTargets[i], spell);
			scratch.SpellPriorities[i] = (byte)(isDispel ? DispelPriority(state, data)
				: state.Scratch.Targets.Length);  // Muddle 2: area count only
		}

		// Concatenate the reach targets over the last area list, replacing
		// both lists.
		int areaCount = state.Scratch.Targets.Length;
		// The reach targets overwrite the front of the last area list: area [9, 10, 11] and reach
		// [1, 2] give [1, 2, 11]. Targets keeps the area length, but combined[i] still equals
		// SpellTargets[i] for every i below targetCount.
		var combined = new byte[Math.Max(areaCount, targetCount)];
		state.Scratch.Targets.CopyTo(combined, 0);
		Array.Copy(scratch.SpellTargets, combined, targetCount);
		state.Scratch.Targets = combined[..areaCount];

		// ROM 0x23d20/0x23d73/0x23da6: the cmp skips when the best priority is
		// BELOW the mode's threshold, so a count exactly AT the threshold still
		// pushes.
		int threshold = isDispel ? 2 : 3;
		// Survivors are compacted to the front through AttackPriorities. Dispel priorities [1, 2,
		// 4] keep the last two. A priority of 0x80 or above reads negative and is dropped.
		int kept = 0;
		for (int i = 0; i < targetCount; i++)
		{
			int priority = scratch.SpellPriorities[i];
			if ((sbyte)priority < threshold)
				continue;
			scratch.AttackPriorities[kept] = (byte)priority;
			scratch.SpellTargets[kept] = combined[i];
			kept++;
		}
		scratch.SpellTargetCount = kept;
		if (kept == 0)
			return;
		// When nothing is kept, SpellPriorities keeps its old bytes, but the count of 0 hides
		// them.
		Array.Copy(scratch.AttackPriorities, scratch.SpellPriorities, kept);
	}

	/// <summary>
	/// prioritizeCommand_Support_Dispel dormant conditions (0x23ec8). Dispel
	/// Effect strips spell effects and refreshes buff durations: a recipient
	/// counts when it can muster an attack or healing spell.
	/// </summary>
	private static int DispelPriority(BattleState state, AiSupportData data)
	{
		// 0x23ed6: the dbf loop counter starts at 0xFF, so an empty target
		// list (AREA_NOT_FOUND) would read past TARGETS_LIST; refuse rather
		// than guess.
		var targets = state.Scratch.Targets;
		if (targets.Length == 0)
			throw new NotSupportedException(
				"Dispel priority of an area with no combatant: the ROM's dbf loop counter starts at -1 and reads memory past TARGETS_LIST");
		int priority = 0;
		foreach (byte slot in targets)
		{
			// An attack spell whose entry is 0x3F counts as no attack.
			bool canAttack = Targeting.GetNextUsableAttackSpell(state, data.Battle, slot, 0) is
				{ } attack && attack.Entry != 0x3F;
			if (!canAttack && GetNextHealingSpell(state, data.Battle, slot) is null)
				continue;
			priority++;
		}
		return priority;
	}

	/// <summary>
	/// aiCommand_Support healing pass (0x23e10): move into range to heal an
	/// ally with an item or healing spell.
	/// </summary>
	public static bool Heal(BattleState state, AiSupportData data, int casterIndex)
	{
		int caster = casterIndex & ItemNoUseSpell;
		var scratch = RequireScratch(state);
		var combatant = Of(state, caster);
		// Unlike Support, this returns without setting a stay action.
		if (Targeting.IsConfused(combatant))
			return false;

		// A usable Healing Rain first: used at once when the leader is at
		// most half HP.
		int item = ItemNothing;
		int fixedSpell = SpellNothing;
		int itemSlot = 0;
		// Only the first usable healing item is checked here; if that item is not Healing Rain,
		// this branch is skipped.
		if (GetNextUsableHealingItem(state, data.Battle, caster) is (int itemWord, int itemSlotIndex)
			&& (byte)itemWord == ItemHealingRain)
		{
			item = (byte)itemWord;
			itemSlot = itemSlotIndex;
			fixedSpell = data.Battle.Items[itemWord & ItemIndexMask].UseSpell.Raw;
			// Slot 0x80 is the combatant treated as the leader.
			if (AtMostHalfHp(Of(state, EnemiesStart)))
			{
				// The leader itself at most half HP: set the action NOW.
				state.Scratch.Action = new BattleAction(
					ActionUseItem, item, caster, itemSlot);
				// The move string holds only 0x00 and the 0xFF end marker.
				state.Scratch.MoveString = [0x00, ItemNoUseSpell];
				return true;
			}
			// Quirk: a Healing Rain the leader cannot use falls through to the
			// item/spell search but keeps ITEM_NOTHING for the caster branch.
			item = ItemNothing;
			fixedSpell = SpellNothing;
		}

		// A usable healing spell: Heal Effect if the caster has the MP, else
		// Aura Effect, else a healing item.
		bool found = false;
		int healingLevel = 0;
		if (GetNextHealingSpell(state, data.Battle, caster) is { } spellEntry)
		{
			// fixedSpell keeps the level bits (6-7) of the entry; healingLevel keeps only the
			// spell index.
			fixedSpell = spellEntry & ItemNoUseSpell;
			int mp = (byte)combatant.Mp;
			healingLevel = spellEntry & SpellIndexMask;
			// Only Heal and Aura can set found. Any other healing spell falls back to an item.
			if (healingLevel == SpellHeal) found = mp >= MinMpHeal1;
			else if (healingLevel == SpellAura) found = mp >= MinMpAura1;
		}
		if (!found)
		{
			if (GetNextUsableHealingItem(state, data.Battle, caster) is not (int itemWord2, int slot2))
				return false;
			item = (byte)itemWord2;
			itemSlot = slot2;
			healingLevel = slot2;
			fixedSpell = data.Battle.Items[itemWord2 & ItemIndexMask].UseSpell.Raw;
		}

		// ── The target pass ─────────────────────────────────────────────────
		bool isEnemy = BattlefieldGrid.IsEnemy(caster);
		BattlefieldRanges.BuildTargetsArray(state, isEnemy);
		BattlefieldOccupancy.UpdateOccupiedByAllies(state, set: true);
		var (moveTotal, casterX, casterY) = InitializeMovementArrays(state, data, caster);
		BattlefieldMovement.BuildMovementArrays(state.Scratch.TotalMoveCostGrid,
			state.Scratch.MovableGrid, state.Scratch.Terrain, state.Scratch.MoveCosts,
			moveTotal, casterX, casterY);
		BattlefieldOccupancy.UpdateOccupiedByAllies(state, set: false);

		// Enemy caster: the enemy bank (0x80..), 32 slots; player caster:
		// bank 0, 30 slots.
		int bank = isEnemy ? EnemiesStart : 0;
		int count = isEnemy ? EnemyCount : AllyCount;
		int spellCount = 0;
		for (int i = 0; i < count; i++)
		{
			var c = Of(state, bank + i);
			// A combatant with 0 HP is never a target.
			if (c.Hp == 0) continue;             // KO: the PROPER_UNIT gate
			if (!RequiresHealing(c))
				continue;                        // healthy enough: not a target
			scratch.SpellTargets[spellCount++] = (byte)(bank + i);
		}
		scratch.SpellTargetCount = spellCount;
		if ((byte)spellCount == 0)
			return false;

		scratch.AttackTargetCount = 0;
		// An empty area list leaves the running value unchanged, so that entry repeats the
		// previous entry's sum, or this starting value if no sum has been made yet.
		int priorityItemOrSpell = healingLevel;
		for (int i = 0; i < spellCount; i++)
		{
			Targeting.PopulateTargetsList(state, data.Battle, scratch.SpellTargets[i], fixedSpell);
			var targets = state.Scratch.Targets;
			if (targets.Length > 0)
			{
				priorityItemOrSpell = 0;
				scratch.AttackTargets[i] = 0;
				foreach (byte candidate in targets)
				{
					int targetPriority = CalculateHealTargetPriority(data, Of(state, candidate));
					// The first movetype in the priority list also scores 13, so it sets the
					// critical flag as well.
					if (targetPriority == AiCommandSetCritical)
					{
						scratch.AttackTargets[i] = 1;    // critical tie-break seed
						scratch.AttackTargetCount++;
					}
					// Every candidate in the area adds its score plus 4: one Critical (13) and one
					// unlisted (0) candidate give 17 + 4 = 21, stored as a byte.
					priorityItemOrSpell += targetPriority + 4;
				}
			}
			scratch.SpellPriorities[i] = (byte)priorityItemOrSpell;
		}

		// The sort is stable: it swaps only on a strictly higher priority.
		if (spellCount > 1)
			SortByPriority(scratch.SpellTargets, scratch.SpellPriorities, spellCount);

		// The whole ranked list is walkable (move budget only), even when
		// every entry is blocked: the reach loads use the fixed item/spell
		// ranges (0x23fdc..0x24118).
		for (int i = 0; i < spellCount; i++)
		{
			int ranked = scratch.SpellTargets[i];
			if (item == ItemNothing)
			{
				int level = DetermineHealingSpellLevel(state, data.Battle,
					ranked, caster, fixedSpell);
				// -1 from DetermineHealingSpellLevel reads 0xFF here; that target is skipped.
				if ((byte)level == 0xFF)
					continue;
				// A signed MP of 0x80 or above fails this floor.
				if (level == 0 && ranked != caster && (sbyte)(int)(byte)combatant.Mp >= MinMpHeal3
					&& (fixedSpell >> 6 & 3) >= 2)
					level = 1;
				// The spell index stays in bits 0-5 and the level goes to bits 6-7: index 0 at
				// level 2 gives 0x80.
				fixedSpell = (fixedSpell & SpellIndexMask) | ((level << 6) & ItemNoUseSpell);
			}
			int maxRange;
			int minRange;
			if (item == ItemNothing)
			{
				var spellDef = data.Battle.Spells.Find(new SpellEntry((byte)fixedSpell));
				maxRange = spellDef.MaxRange;
				minRange = spellDef.MinRange;
			}
			else
			{
				var itemDef = data.Battle.Items[item & ItemIndexMask];
				maxRange = itemDef.MaxRange;
				minRange = itemDef.MinRange;
			}

			var targetC = Of(state, ranked);
			var attackPos = Targeting.DetermineAttackPosition(state.Scratch,
				(byte)targetC.X, (byte)targetC.Y, maxRange, minRange);
			// An unreachable target moves the search to the next one in rank order.
			if (attackPos.IsNone)
				continue;
			// ROM 0x24192: the order point persists into reach-hole retries, so
			// scan again over TOTAL_MOVE_COST_GRID (the order point is its own
			// reach step value).
			AiMovement.BuildMoveStringForAi(state, state.Scratch.TotalMoveCostGrid,
				state.Scratch.TotalMoveCostGrid, (int)attackPos.X, (int)attackPos.Y);
			if (item == ItemNothing)
				state.Scratch.Action = state.Scratch.Action with
				{
					Type = ActionCastSpell, ItemOrSpell = fixedSpell, Target = ranked
				};
			else
				state.Scratch.Action = new BattleAction(ActionUseItem,
					ItemEntry.Word(combatant.Items[itemSlot]),
					ranked, itemSlot);
			return true;
		}

		// No ranked target had a reachable position.
		return false;
	}

	/// <summary>
	/// The movement-array init of prioritizeCommand_Healing (0x23e08): cost
	/// table by move type, budget and position from the combatant.
	/// </summary>
	private static (int moveTotal, int x, int y) InitializeMovementArrays(
		BattleState state, AiSupportData data, int combatant)
	{
		var c = Of(state, combatant);
		BattlefieldMovement.PopulateMoveCostsTable(state.Scratch.MoveCosts,
			data.LandEffects, c.MoveType);
		// The budget is twice the current move: a move of 5 gives 10.
		return (c.Move.Current * 2, c.X, c.Y);
	}

	/// <summary>
	/// The OR-mask priority sort of prioritizeCommand_SupportAndHealing: an
	/// exchange sort whose passes swap every adjacency with
	/// priorities[i+1] > priorities[i] and shrink to the last swap position.
	/// </summary>
	private static void SortByPriority(
		byte[] targets, byte[] priorities, int count)
	{
		// ROM 0x237a4/0x237c0: signed compare against the PRIORITY byte — a
		// byte of 0x80 or above ranks below every positive priority.
		int c = count - 2;
		int d = 0;
		while (d >= 0)
		{
			d = -1;
			for (int i = 0; i <= c; i++)
			{
				// [2, 5, 5] sorts to [5, 5, 2], and the targets follow their priorities.
				if ((sbyte)priorities[i + 1] > (sbyte)priorities[i])
				{
					(priorities[i + 1], priorities[i]) = (priorities[i], priorities[i + 1]);
					(targets[i + 1], targets[i]) = (targets[i], targets[i + 1]);
					d = i;
				}
			}
			// Entries past the last swap are already in final order, so the next pass stops there.
			c = d;
		}
	}

	// ── Shared views and predicates ─────────────────────────────────────────

	private static AiTargetingScratch RequireScratch(BattleState state) =>
		state.Scratch.AiTargeting
		?? throw new InvalidOperationException("the AI targeting scratch is not projected; declare ProjectionScope.AiTargeting");

	private static Combatant Of(BattleState state, int index) =>
		BattlefieldGrid.CombatantAt(state, index & ItemNoUseSpell);

	private static void Stay(BattleState state)
	{
		state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
		// A move string that holds only the end marker means no movement.
		state.Scratch.MoveString = [EndOfString];
	}

	/// <summary>
	/// getNextHealingSpell: the combatant's spell with effect kind Heal. A $3f
	/// slot never matches.
	/// </summary>
	internal static int? GetNextHealingSpell(BattleState state, BattleData data, int combatant) =>
		GetNextSpellOfKind(Of(state, combatant), data, SpellKind.Heal);

	/// <summary>getNextSupportSpell: the first spell of effect kind Support.</summary>
	internal static int? GetNextSupportSpell(BattleState state, BattleData data, int combatant) =>
		GetNextSpellOfKind(Of(state, combatant), data, SpellKind.Support);

	private static int? GetNextSpellOfKind(Combatant c, BattleData data, SpellKind kind)
	{
		// The first match in slot order wins. A slot whose low six bits are 0x3F is empty.
		foreach (var slot in c.Spells)
		{
			int raw = Targeting.EntryByte(slot);
			if ((raw & 0x3F) == SpellNothing)
				continue;
			if (data.Spells.Find(new SpellEntry((byte)raw)).Properties.Kind == kind)
				return raw;
		}
		return null;
	}

	/// <summary>
	/// getNextUsableHealingItem (0x23c3c): an item the combatant carries whose
	/// use spell is Heal and which is Healing Rain (8) or has the $2000 bit.
	/// Returns the item word and its slot index.
	/// </summary>
	internal static (int word, int slot)? GetNextUsableHealingItem(
		BattleState state, BattleData data, int combatant)
	{
		var c = Of(state, combatant);
		// The first qualifying item in slot order wins.
		for (int slot = 0; slot < c.Items.Length; slot++)
		{
			int item = ItemEntry.Word(c.Items[slot]);
			if (item == ItemNothing)
				continue;
			var def = data.Items[item & ItemIndexMask];
			if (def.UseSpell.Raw == ItemNoUseSpell) continue;   // Lemon, Monarch Wing
			if ((byte)item != ItemHealingRain && (item & 0x2000) == 0) continue;
			if (data.Spells.Find(def.UseSpell).Properties.Kind != SpellKind.Heal) continue;
			return (item, slot);
		}
		return null;
	}

	/// <summary>
	/// aiCheck_UnitNeedsHealing (0x22c38): actual HP at most two thirds of
	/// the maximum.
	/// </summary>
	internal static bool RequiresHealing(Combatant c) =>
		(ushort)(c.HpMax * 2) >= (ushort)(c.Hp * 3);

	/// <summary>
	/// aiCheck_UnitAtMostHalfHP (0x22c72): the leader may use Healing Rain only
	/// at half HP or below.
	/// </summary>
	internal static bool AtMostHalfHp(Combatant c) => c.HpMax >= (ushort)(c.Hp * 2);

	/// <summary>
	/// prioritizeCommand_Healing_Mode (0x22c90): a target whose AI command set
	/// is Critical or Leader scores Critical; otherwise a target whose movetype
	/// is in the healing priority list scores 13 down, the first entry
	/// highest, and any other target scores 0.
	/// </summary>
	internal static int CalculateHealTargetPriority(AiSupportData data, Combatant target)
	{
		int transformationClass = target.AiCommandSet;
		if (transformationClass == AiCommandSetCritical || transformationClass == AiCommandSetLeader)
			return AiCommandSetCritical;
		var priorities = data.Tables.HealPriorityMovetypes;
		// The weight drops by one for each list entry, so the third entry scores 11. The 14th
		// scores 0 and later entries score below 0.
		int weight = AiCommandSetCritical;
		for (int i = 0; i < priorities.Length; i++, weight--)
			if (priorities[i] == (byte)target.MoveType)
				return weight;
		return 0;
	}

	/// <summary>
	/// DetermineHealingSpellLevel (0x22cf2): the level to cast from the
	/// target's missing HP, capped by the spell's own level and lowered until
	/// the caster has the MP. Returns -1 when the target misses 2 HP or less
	/// or no level is affordable; level 1 is reported as 0.
	/// </summary>
	public static int DetermineHealingSpellLevel(
		BattleState state, BattleData data, int target, int caster, int spellEntryWord)
	{
		int level = (spellEntryWord >> 6) & 3;
		var targetC = Of(state, target);
		// Read as unsigned 16 bits, so Hp above HpMax wraps to a large difference.
		int diff = (ushort)(targetC.HpMax - targetC.Hp);
		if (diff <= 2) return -1;
		int chosenLevel = 0;
		// A difference of 15-28 asks for level 2 and more than 28 asks for level 3, each only if
		// the spell's level allows it. HpMax 40 and Hp 10 give 30, which picks level 3.
		if (diff > 14 && level >= 2)
		{
			chosenLevel = 2;
			if (diff > 28 && level >= 3)
				chosenLevel = 3;
		}
		int casterMp = (byte)Of(state, caster).Mp;
		// ROM 0x23894: the level only decreases.
		while (true)
		{
			int entry = (spellEntryWord & SpellIndexMask) | ((chosenLevel << 6) & ItemNoUseSpell);
			if (casterMp >= data.Spells.Find(new SpellEntry((byte)entry)).MpCost)
				break;
			// The level drops one step at a time until the caster has the MP. Once no level is
			// affordable, -1 is returned.
			if (--chosenLevel < 0)
			{
				chosenLevel = -1;   // ROM 0x2389e: below Heal, unsigned 255
				break;
			}
		}
		return chosenLevel == 1 ? 0 : chosenLevel;
	}
}
