using SF2.Core.Sound;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// Emitted at the top of each combatant's turn, after the loop has verified
/// the actor is alive. Mirrors <c>BATTLE_EnemyTurn</c>'s entry into
/// <c>PrepareToAttack</c>.
/// </summary>
public sealed record TurnStarted(int Actor) : BattleEvent;

/// <summary>
/// Emitted when a turn requests a sound-driver command. Raw SF2 ids stay visible
/// so battle presentation can queue SPC/FM behavior without a grid Hack layer.
/// </summary>
public sealed record SoundCommandPlayed(SoundCommand Sound) : BattleEvent;

/// <summary>
/// Emitted when a combatant's turn does not even start because they're dead
/// or healthy. Mirrors the <c>ret_9bae</c>/<c>ret_9bb3</c> early-outs in
/// <c>BATTLE_EnemyTurn</c>.
/// </summary>
public sealed record TurnSkipped(int Actor, SkipReason Reason) : BattleEvent;

/// <summary>
/// Emitted when a combatant steps one tile during a move animation. The
/// runtime emits one <see cref="Moved"/> per tile so a webapp can replay
/// movement step-by-step.
/// </summary>
public sealed record Moved(int Actor, GridPoint From, GridPoint To) : BattleEvent;

/// <summary>
/// Emitted when <see cref="PlayerCombatantDriver"/> picks
/// <see cref="BattleActionKind.Wait"/>. <c>AiNotPorted</c> is preserved
/// so a webapp can render an "AI not ported — waiting by default" cue.
/// </summary>
public sealed record Waited(int Actor, bool AiNotPorted) : BattleEvent;

/// <summary>
/// Emitted when a turn can't fire any action. Today only the unaffordable
/// spell-cast path triggers it.
/// </summary>
public sealed record ActionLost(int Actor, InactionReason Reason) : BattleEvent;

/// <summary>
/// Emitted when an Enemy Cannon completes its two-projectile fire action.
/// The main battle facade consumes <see cref="BattlePresentationBatch.ActionEvents"/>
/// to show the attack presentation.
/// </summary>
public sealed record LaserFired(int Shooter) : BattleEvent;

/// <summary>
/// Emitted when a combatant's HP reaches zero and their team clears the
/// <c>$8D29 == $FF</c> reprieve gate. Mirrors the <c>$8D2B != 0</c> branch
/// in <c>BATTLE_ExplodeCharacter</c> at line 12650.
/// </summary>
public sealed record Exploded(int Combatant) : BattleEvent;

/// <summary>
/// Emitted when <see cref="PlayerCombatantDriver"/> picks
/// <see cref="BattleActionKind.Cast"/> and the caster can afford it.
/// Mirrors <c>DISPATCH_STAT_HEAL_SPELL</c> at line 12494 — fires *before*
/// the spell effect resolves so a webapp can render the cast banner ahead
/// of the heal/attack impact.
/// </summary>
public sealed record SpellCast(int Caster, int Spell, int Level, int MpCost) : BattleEvent;

/// <summary>
/// Emitted when a combatant consumes an item during <see cref="BattleActionKind.Item"/>.
/// Paired with the separate UseItem effect, mirroring
/// <c>DISPATCH_STAT_HEAL_SPELL</c> (line 12494) for the item-equipped path
/// before the heal/antidote/raise resolves.
/// </summary>
public sealed record ItemUsed(int User, int Item) : BattleEvent;
