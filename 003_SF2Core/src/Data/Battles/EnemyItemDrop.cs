namespace SF2.Core.Data.Battles;

/// <summary>
/// One guaranteed enemy item drop, addressed by the absolute SRAM flag index it consumes.
/// </summary>
/// <param name="Battle">The battle the drop belongs to.</param>
/// <param name="EnemyEntity">The enemy entity whose death pays the drop out.</param>
/// <param name="Item">The item given to the party.</param>
/// <param name="DroppedFlag">The absolute SRAM flag index that blocks a repeat drop.</param>
public sealed record EnemyItemDrop(int Battle, int EnemyEntity, int Item, int DroppedFlag);
