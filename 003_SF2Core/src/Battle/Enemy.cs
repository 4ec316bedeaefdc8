namespace SF2.Core.Battle;

/// <summary>
/// A battle-only combatant. Enemies never gain XP, level up, own gear, or appear in the save file —
/// they exist inside a <see cref="BattleState"/> and are discarded when it ends.
/// </summary>
/// <param name="MaxHp">Maximum HP; <see cref="Core.Stats.Stats.Hp"/> is the enemy's remaining HP.</param>
/// <param name="AI">Tag selecting the action (and target) the enemy picks each turn — runs with the real
/// per-hero stats while the enemy is the player's active hero, else with a fixed neutral fallback.</param>
public sealed record Enemy(string Id, string DisplayName, Stats.Stats Stats, int MaxHp, string AI,
                           int XpReward = 0, int GoldReward = 0);
