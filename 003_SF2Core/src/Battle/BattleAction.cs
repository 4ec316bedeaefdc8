namespace SF2.Core.Battle;

/// <summary>
/// The <c>_Action</c> staging block.
/// </summary>
/// <param name="Type">The verb.</param>
/// <param name="ItemOrSpell">
/// The spell id or the item id.
/// </param>
/// <param name="Target">The target combatant slot.</param>
/// <param name="ItemSlot">The inventory slot of the item to use.</param>
public sealed record BattleAction(int Type, int ItemOrSpell, int Target, int ItemSlot);
