namespace SF2.Core.Data.Graphics;

using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;

/// <summary>
/// An ally animation whose first stored frame never plays, as Played shows.
/// </summary>
public sealed record AllyAnimation(
	int Index,
	AnimationHeader Header,
	WeaponIdlePose Idle,
	ImmutableArray<AllyAnimationFrame> Frames)
{
	/// <summary>
	/// Frames of the animation may be encoded as redundant
	/// in the game to make writing and indexing easier.
	/// These are the frames that actually play.
	/// </summary>
	public IEnumerable<AllyAnimationFrame> Played => Frames.Skip(1);
}
