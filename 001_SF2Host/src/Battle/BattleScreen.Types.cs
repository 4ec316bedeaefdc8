/*
 * Private enums for BattleScreen: an item's purpose, its submenu states, and target steps from
 * None through Closing, Flying, Opening to Open.
 */
using Godot;

namespace SF2.Host.Battle;

public partial class BattleScreen : Node2D, IGameFrameTick
{
	private enum ItemPurpose
	{
		Use,
		Give,
		Drop
	}
	private enum Sub
	{
		None,
		ItemActions,
		ItemList,
		SpellList,
		SpellLevel,
		TradeList,
		EquipList,
		DropConfirm
	}
	private enum TargetStep
	{
		None,
		Closing,
		Flying,
		Opening,
		Open
	}
}
