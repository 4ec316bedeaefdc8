/*
 * Holds one battle background: its index, tile set and palette.
 */
namespace SF2.Core.Data.Graphics;

using System.ComponentModel.DataAnnotations;

public sealed record BattlesceneBackground(
	int Index,
	TileSet Tiles,
	Palette Palette)
{
	public const int TileCount = 384;
}
