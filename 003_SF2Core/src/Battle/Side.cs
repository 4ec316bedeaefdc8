/*
 * One of two sides; BattleSession.NameOf gives every non-Enemy combatant its own name.
 */
namespace SF2.Core.Battle;

public enum Side
{
    Ally,
    Enemy,
}
