/*
 * One enemy battle animation: its index, header and frames, with no idle weapon pose.
 */
namespace SF2.Core.Data.Graphics;

using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;

public sealed record EnemyAnimation(
	int Index,
	AnimationHeader Header,
	ImmutableArray<EnemyAnimationFrame> Frames)
{
}
