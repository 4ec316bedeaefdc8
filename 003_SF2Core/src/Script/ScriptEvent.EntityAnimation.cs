using System.Collections.Immutable;

namespace SF2.Core.Script;

/// <summary>
/// The sprite of the specified entity was set to the specified index.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
/// <param name="Sprite">The index of the sprite.</param>
public sealed record EntitySpriteSet
(
	int Entity,
	int Sprite
) : ScriptEvent;

/// <summary>
/// The specified entity started an animation.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
public sealed record EntityAnimationStarted
(
	int Entity
) : ScriptEvent;

/// <summary>
/// The sprite of the specified entity was transitioned to a different sprite.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
/// <param name="Transition">The transition applied to the entity.</param>
public sealed record EntityTransitioned
(
	int Entity,
	int Transition
) : ScriptEvent;

/// <summary>
/// The specified entity nodded.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
public sealed record EntityNodded
(
	int Entity
) : ScriptEvent;

/// <summary>
/// The specified entity shook its head.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
public sealed record EntityShookHead
(
	int Entity
) : ScriptEvent;

/// <summary>
/// The specified entity was moved next to the player.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
/// <param name="Side">The side of the player to move the entity to.</param>
/// <param name="X">If overriding the target X position, a value for it.</param>
/// <param name="Y">If overriding the target Y position, a value for it.</param>
/// <param name="Facing">If overriding the direction relative to the player to apply after moving the entity next to it, a value for it.</param>
public sealed record EntityMovedNextToPlayer
(
	int Entity,
	int Side,
	int? X,
	int? Y,
	int? Facing
) : ScriptEvent;

/// <summary>
/// A walk started for the specified entity.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
/// <param name="X">The virtual X position.</param>
/// <param name="Y">The virtual Y position.</param>
/// <param name="Waited">Whether the action waited.</param>
public sealed record EntityWalkStarted
(
	int Entity,
	int X,
	int Y,
	bool Waited
) : ScriptEvent;

/// <summary>
/// The specified entity turned towards another entity.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
/// <param name="Towards">The index of the entity to turn towards.</param>
/// <param name="Facing">If overriding the direction to face, a value for it.</param>
public sealed record EntityTurnedTowards
(
	int Entity,
	int Towards,
	int? Facing
) : ScriptEvent;

/// <summary>
/// The specified entity started an inline actscript.
/// </summary>
/// <param name="Entity">The index of the main entity.</param>
/// <param name="Waited">Whether the action waited.</param>
/// <param name="Actscript">The list of actscript actions of the inline actscript.</param>
public sealed record EntityInlineActscriptStarted
(
	int Entity,
	bool Waited,
	IReadOnlyList<byte> Actscript
) : ScriptEvent;
