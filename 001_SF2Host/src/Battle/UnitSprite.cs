namespace SF2.Host.Battle;

/// <summary>A combatant's map sprite.</summary>
public sealed class UnitSprite
{
}
