/*
 * Turns battle events into one-line log text for a console or any other reader of the event
 * stream. The single Describe switch matches each event type and picks its wording, and the caller
 * supplies the name lookups for combatants, spells and items. Small helpers build the longer lines
 * for attacks, spell effects, status changes, level-up gains and after-turn effects. Some events
 * map to null, and the caller skips those because they have no line of their own.
 */
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Battle.Rules;

namespace SF2.Core.Battle.Loop;

/// <summary>Someone was knocked out during the round.</summary>
public sealed record Defeated(int Combatant) : BattleEvent;

/// <summary>A status took effect after a turn, with what changed.</summary>
public sealed record AfterTurnEffect(int Combatant, int HpChange, int MpChange,
    StatusEffects Before, StatusEffects After) : BattleEvent;

/// <summary>The battle is over, with how it ended and where the force goes next.</summary>
public sealed record BattleEnded(BattleOutcome Outcome, BattleExit? Exit = null) : BattleEvent;

/// <summary>
/// The one-line concretion of each event. String tables stay with the consumer, so the
/// console has the legible log and a UI reads the events directly.
/// </summary>
public static class BattleEventText
{
    /// <summary>One log line for an event, or null when it has no line of its own.</summary>
    public static string? Describe(BattleEvent e, System.Func<int, string> name,
        System.Func<int, string>? spellName = null, System.Func<int, string>? itemName = null)
    {
        // A missing spell lookup falls back to the raw id, so spell 7 reads "spell 7"; only the
        // combatant lookup is required.
        spellName ??= i => $"spell {i}";
        itemName ??= i => $"item {i}";
        // Arms are tried top down. Each narrower property pattern, such as TurnSkipped with Reason
        // None, Waited with AiNotPorted, the named ActionLost reasons and the ItemEquipped
        // results, must stay above the bare arm of its type, or that bare arm would take the case.
        // Any other ActionLost reason reads as stunned. An ItemDropped with a negative Receiver
        // gets the line with no taker. BattleEnded outcomes other than Victory or Egress read as
        // defeat.
        return e switch
        {
            RoundStarted r => $"Round {r.Round}." +
                (r.Activated.Count > 0
                    ? " " + string.Join(", ", r.Activated.Select(name)) +
                      (r.Activated.Count == 1 ? " is on the move." : " are on the move.")
                    : ""),
            EnemySpawned s => $"{name(s.Combatant)} appears!",
            TurnStarted => null,
            TurnSkipped { Reason: SkipReason.None } => null,
            TurnSkipped s => $"{name(s.Actor)} cannot move.",
            Moved m => $"{name(m.Actor)} moves to ({m.To.X}, {m.To.Y}).",
            Waited { AiNotPorted: true } w => $"{name(w.Actor)} stands still (enemy AI is not ported yet).",
            Waited w => $"{name(w.Actor)} stays.",
            ActionLost { Reason: InactionReason.Cursed } l => $"{name(l.Actor)} is cursed and cannot attack.",
            ActionLost { Reason: InactionReason.Silenced } l => $"{name(l.Actor)} is silenced and the spell fails.",
            ActionLost { Reason: InactionReason.Muddled } l => $"{name(l.Actor)} is confused and does nothing.",
            LaserFired l => $"{name(l.Shooter)} fires its laser!",
            ActionLost l => $"{name(l.Actor)} is stunned and cannot attack.",
            Attacked a => DescribeAttack(a, name),
            Exploded x => $"{name(x.Combatant)} explodes!",
            CurseDamage d => $"{name(d.Combatant)} is hurt by the curse: {d.Damage} damage." +
                (d.Defeated ? " " + name(d.Combatant) + " is exhausted." : ""),
            SpellCast s => $"{name(s.Caster)} casts {spellName(s.Spell)} level {s.Level}!",
            ItemUsed u => name(u.User) + " uses " + itemName(u.Item) + "!",
            SpellEffect s => DescribeSpellEffect(s, name),
            ItemLost l => name(l.User) + "'s " + itemName(l.Item) + " " + l.Loss switch
            {
                ItemLoss.UsedUp => "is used up.",
                ItemLoss.Broke => "breaks!",
                _ => "is destroyed!",
            },
            ItemDropped d => d.Receiver >= 0
                ? $"{name(d.From)} dropped item {d.Item}; {name(d.Receiver)} took it."
                : $"{name(d.From)} dropped item {d.Item}.",
            ItemGiven { TakenItem: int removed } g =>
                $"{name(g.Giver)} trades {itemName(g.Item)} to {name(g.Receiver)} for {itemName(removed)}.",
            ItemGiven g => $"{name(g.Giver)} gives {itemName(g.Item)} to {name(g.Receiver)}.",
            ItemDiscarded d => d.ToDeals
                ? name(d.Actor) + " discards " + itemName(d.Item) + " (kept for the shop)."
                : name(d.Actor) + " discards " + itemName(d.Item) + ".",
            ItemEquipped { Result: EquipResult.BlockedByCurse } q =>
                "The curse prohibits " + name(q.Actor) + " from exchanging equipment!",
            ItemEquipped { Result: EquipResult.Unchanged } => null,
            ItemEquipped { Result: EquipResult.EquippedCursed } q =>
                name(q.Actor) + " equips " + (q.Item is int c ? itemName(c) : "nothing") +
                " and is cursed!",
            ItemEquipped { Item: int item } q =>
                name(q.Actor) + " equips " + itemName(item) + ".",
            ItemEquipped q =>
                name(q.Actor) + " takes off the " +
                (q.Kind == EquipKind.Weapon ? "weapon" : "ring") + ".",
            ExpGained g => $"{name(g.Combatant)} earned {g.Exp} EXP." +
                (g.Gold > 0 ? $" Found {g.Gold} gold." : ""),
            LeveledUp l => $"{name(l.Combatant)} became level {l.NewLevel}!" + Gains(l, spellName),
            Defeated d => $"{name(d.Combatant)} is defeated.",
            AfterTurnEffect t => DescribeAfterTurn(t, name),
            BattleEnded { Outcome: BattleOutcome.Victory } => "Victory!",
            BattleEnded { Outcome: BattleOutcome.Egress } => "The force escapes from the battle.",
            BattleEnded => "Defeat...",
            _ => null,
        };
    }

    /// <summary>
    /// Explosion and laser lines name only the target. Every other kind names the attacker, then
    /// the outcome, where a dodge wins over a cut-off and a cut-off wins over a normal hit. The
    /// afflicted suffix is added only on that path, whenever Inflicted is set. For a critical
    /// second attack of 12, the line is "A attacks again! Critical hit! 12 damage to B.", and
    /// without a critical the space before the damage still comes from the interpolation.
    /// </summary>
    private static string DescribeAttack(Attacked a, System.Func<int, string> name)
        => a.Kind == AttackKind.Explosion
            ? a.Dodged ? name(a.Target) + " dodges the explosion."
                : $"{name(a.Target)} is caught in the explosion: {a.Damage} damage."
            : a.Kind == AttackKind.Laser
                ? a.Dodged ? name(a.Target) + " dodges the laser."
                    : $"{name(a.Target)} is hit by the laser: {a.Damage} damage."
            : name(a.Attacker) + (a.Kind == AttackKind.Second ? " attacks again!"
                : a.Kind == AttackKind.Counter ? " counterattacks!" : " attacks!") +
              (a.Dodged ? " " + name(a.Target) + " dodges."
                : a.CutOff ? $" {name(a.Target)} is cut off. {a.Damage} damage."
                : $"{(a.Critical ? " Critical hit!" : "")} {a.Damage} damage to {name(a.Target)}.") +
              (a.Inflicted is not null ? " " + name(a.Target) + " is afflicted." : "");

    /// <summary>
    /// A failed effect ends at once with the no-effect line. Otherwise each non-zero part adds a
    /// sentence in a fixed order: damage, HP, MP, status changes, then stat gains. The sentences
    /// are joined by spaces.
    /// </summary>
    private static string DescribeSpellEffect(SpellEffect s, System.Func<int, string> name)
    {
        var target = name(s.Target);
        if (s.Failed) return "It has no effect on " + target + ".";
        var bits = new System.Collections.Generic.List<string>();
        if (s.Damage > 0) bits.Add($"{(s.Critical ? "Critical hit! " : "")}{target} takes {s.Damage} damage.");
        if (s.HpRecovered > 0) bits.Add($"{target} recovers {s.HpRecovered} HP.");
        if (s.MpChange > 0) bits.Add($"{target} recovers {s.MpChange} MP.");
        // A negative MP change is shown as a positive loss, so -4 reads "loses 4 MP".
        if (s.MpChange < 0) bits.Add($"{target} loses {-s.MpChange} MP.");
        bits.AddRange(StatusChanges(s.Before, s.After, target));
        if (s.Gains.MaxHp > 0) bits.Add($"{target}'s maximum HP rises by {s.Gains.MaxHp}.");
        if (s.Gains.MaxMp > 0) bits.Add($"{target}'s maximum MP rises by {s.Gains.MaxMp}.");
        if (s.Gains.Attack > 0) bits.Add($"{target}'s attack rises by {s.Gains.Attack}.");
        if (s.Gains.Defense > 0) bits.Add($"{target}'s defense rises by {s.Gains.Defense}.");
        if (s.Gains.Agility > 0) bits.Add($"{target}'s agility rises by {s.Gains.Agility}.");
        if (s.Gains.Move > 0) bits.Add($"{target}'s movement rises by {s.Gains.Move}.");
        // The soul line only appears for a defeat that carried no damage figure, so a damaging
        // kill is not reported twice.
        if (s.TargetDefeated && s.Damage == 0) bits.Add(target + "'s soul is taken.");
        // An effect that changed nothing still gets a line, rather than null.
        return bits.Count > 0 ? string.Join(" ", bits) : "Nothing happens to " + target + ".";
    }

    /// <summary>
    /// Lines come out in a fixed order: cures first, then new poison, stun or curse, then counters
    /// that rose. A counter that fell, such as Sleep going from 2 to 1, yields no line.
    /// </summary>
    private static IEnumerable<string> StatusChanges(StatusEffects before, StatusEffects after, string target)
    {
        if (before.Poison && !after.Poison) yield return target + " is cured of poison.";
        if (before.Stun && !after.Stun) yield return target + " is no longer stunned.";
        if (before.Curse && !after.Curse) yield return target + " is no longer cursed.";
        if (!before.Poison && after.Poison) yield return target + " is poisoned.";
        if (!before.Stun && after.Stun) yield return target + " is stunned.";
        if (!before.Curse && after.Curse) yield return target + " is cursed.";
        if (after.Sleep > before.Sleep) yield return target + " falls asleep.";
        // Muddle is reported either when its counter rises or when the Muddle2 flag is newly set,
        // and both cases give one line.
        if (after.Muddle > before.Muddle || (after.Muddle2 && !before.Muddle2)) yield return target + " is muddled.";
        if (after.Silence > before.Silence) yield return target + " is silenced.";
        if (after.Slow > before.Slow) yield return target + " is slowed.";
        if (after.Boost > before.Boost) yield return target + "'s agility and defense are boosted.";
        if (after.AttackUp > before.AttackUp) yield return target + "'s attack is boosted.";
    }

    /// <summary>
    /// Only positive gains are listed. For HP +3 and Attack +2, the result is " HP +3, Attack +2.",
    /// and the leading space lets it follow the level sentence directly.
    /// </summary>
    private static string Gains(LeveledUp l, System.Func<int, string> spellName)
    {
        var bits = new List<string>();
        if (l.HpGain > 0) bits.Add($"HP +{l.HpGain}");
        if (l.MpGain > 0) bits.Add($"MP +{l.MpGain}");
        if (l.AttackGain > 0) bits.Add($"Attack +{l.AttackGain}");
        if (l.DefenseGain > 0) bits.Add($"Defense +{l.DefenseGain}");
        if (l.AgilityGain > 0) bits.Add($"Agility +{l.AgilityGain}");
        if (l.SpellLearned is int s)
            bits.Add(l.SpellLevel is 1 ? "learned " + spellName(s) : $"{spellName(s)} reached level {l.SpellLevel}");
        // With no gains, the empty string leaves the level-up line unchanged.
        return bits.Count == 0 ? "" : " " + string.Join(", ", bits) + ".";
    }

    /// <summary>
    /// Only the first matching change is reported: HP loss, then HP gain, then MP gain, then any
    /// status difference. When nothing changed, the result is null, so Describe gives no line.
    /// </summary>
    private static string? DescribeAfterTurn(AfterTurnEffect t, System.Func<int, string> name)
    {
        var actor = name(t.Combatant);
        // Every HP loss here is worded as poison damage, whatever status caused it.
        return t.HpChange < 0 ? $"{actor} takes {-t.HpChange} damage from poison."
            : t.HpChange > 0 ? $"{actor} recovers {t.HpChange} HP."
            : t.MpChange > 0 ? $"{actor} recovers {t.MpChange} MP."
            : t.Before != t.After ? actor + "'s condition changes." : null;
    }
}
