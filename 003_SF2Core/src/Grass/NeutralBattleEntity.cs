using SF2.Core.Data.Graphics;

namespace SF2.Core.Grass;

/// <summary>
/// One entity from a <c>nbs_*</c> table: a cell and how it is dressed. 9 bytes per row,
/// five rows per battle, <c>0xFF</c> marking a cell with no entity. <c>nbsObject</c> walks
/// the five and puts each that is not empty: every one is drawn, there is no count in the
/// table to go by. Where the table is searched by its SLOT (every <c>nbsMapPlatform</c>
/// caller) rather than by the battle map (<c>nbsObject</c>), it checks the row's own bit
/// of the battle completed-flags first and draws nothing if it is set.
/// </summary>
public sealed record NeutralBattleEntity(
	int X,
	int Y,
	int Facing,
	int MapSprite,
	NeutralEntityPose Pose);
