/*
 * Turns combatant numbers into map-sprite indexes using two byte tables. ForEnemy is a
 * bounds-checked lookup into the enemy table. ForAllyInBattle returns any ally number at or past
 * the table's length as the sprite itself, before the negative check, so only numbers below zero
 * throw. Ally 11 draws sprite 170 until flag 11 reports set, and isFlagSet is consulted only then.
 * Otherwise the ally's byte is read and lowered by zero, one or two.
 */
using System.Collections.Immutable;

namespace SF2.Core.Data;

/// <summary>
/// The map-sprite tables of the allies and of the enemy types.
/// </summary>
public sealed record CombatantMapSprites(ImmutableArray<byte> Allies, ImmutableArray<byte> Enemies)
{
    public int ForEnemy(int enemyType)
    {
        if (enemyType < 0 || enemyType >= Enemies.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(enemyType), $"Enemy type {enemyType} is outside table_EnemyMapsprites (0-{Enemies.Length - 1}).");
        }

        return Enemies[enemyType];
    }

    /// <summary>
    /// The map sprite an ally draws from in battle, after the class's adjustments.
    /// </summary>
    public int ForAllyInBattle(int ally, int classIndex, Func<int, bool> isFlagSet)
    {
        if (ally >= Allies.Length)
        {
            return ally;
        }

        if (ally < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ally));
        }

        if (ally == AllyRohde && !isFlagSet(RohdeJoinedFlag))
        {
            return NpcRohde;
        }

        var sprite = Allies[ally & AllyMask];

        // The class checks run in this order: 12 and anything from 23 up keep the byte; 0 and 6 to
        // 11 take one off; 1 to 5 take two off; 13 to 22 take one off when odd and keep it when
        // even. For example, class 15 gives the sprite minus 1 and class 14 the sprite itself.
        if (classIndex == ClassHero)
        {
            return sprite;
        }

        if (classIndex == 0)
        {
            return sprite - 1;
        }

        if (classIndex >= ClassBdbt)
        {
            return sprite;
        }

        if (classIndex is >= 6 and <= 11)
        {
            return sprite - 1;
        }

        if (classIndex <= 5)
        {
            return sprite - 2;
        }

        return (classIndex & 1) != 0 ? sprite - 1 : sprite;
    }

    private const int ClassSdmn = 0;
    private const int ClassAchr = 5;
    private const int ClassBdmn = 6;
    private const int ClassTort = 11;
    private const int ClassHero = 12;
    private const int ClassBdbt = 23;

    private const int AllyRohde = 11;
    private const int RohdeJoinedFlag = 11;

    public const int NpcRohde = 170;

    private const int AllyMask = 31;
}
