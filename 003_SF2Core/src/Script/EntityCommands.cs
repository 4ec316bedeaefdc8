using System.Collections.Immutable;

#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable CS0659 // Type overrides Object.Equals(object o) but does not override Object.GetHashCode()
#pragma warning disable CS0661 // Type defines operator == or operator != but does not override Object.GetHashCode()

namespace SF2.Core.Script;

#pragma warning disable IDE0060 // Remove unused parameter

using u32 = uint;
using i32 = int;

/// <summary>
/// _43_: Creates a new entity.
/// </summary>
public sealed record InitializeNewEntity
(
	i32 Entity,
	i32 X,
	i32 Y,
	i32 Facing,
	i32 Mapsprite
)
	: ScriptCommand(43);

/// <summary>
/// _45_: Runs a sequence of actions on an entity.
/// </summary>
public sealed record EntityActionSequence
(
	i32 Entity,
	bool WaitUntilDone,
	IReadOnlyList<EntityAction> Actions
)
	: ScriptCommand(45);

/// <summary>
/// _46_: Hides an entity.
/// </summary>
public sealed record HideEntity
(
	i32 Entity
)
	: ScriptCommand(46);

/// <summary>
/// <b>47</b>: Makes the entity fly around.
/// </summary>
public sealed record Fly
(
	i32 Entity,
	bool Roof
)
	: ScriptCommand(47);

/// <summary>
/// <b>48</b>: Removes the shadow beneath an entity.
/// </summary>
public sealed record RemoveEntityShadow
(
	i32 Entity
)
	: ScriptCommand(48);

/// <summary>
/// <b>80</b>: Sets an entity's size.
/// </summary>
public sealed record SetEntitySize
(
	i32 Entity,
	i32 Size
)
	: ScriptCommand(80);

/// <summary>
/// <b>82</b>: Rotate an entity to face a direction.
/// </summary>
public sealed record FaceEntity
(
	i32 Entity,
	i32 Towards
)
	: ScriptCommand(82);

/// <summary>
/// <b>83</b>: Sets the priority of an entity's sprite, which determines whether it's drawn on a layer above or below the map.
/// </summary>
/// <remarks>Despite being an <see cref="i32"/>, this is always either 0 or 1 in the game data (never -1).</remarks>
public sealed record SetPriority
(
	i32 Entity,
	i32 Layer
)
	: ScriptCommand(83)
{
	/// <summary>
	/// Any nonzero Layer counts as drawn above the map, so a value such as 2 or -1 would also read
	/// as top, not only 1. Top has no backing field, so record equality and hashing compare Layer
	/// itself; two commands with layers 1 and 2 both give Top true yet are unequal.
	/// </summary>
	public bool Top => Layer != 0;
}
