/*
 * Holds all ally and enemy battle animations and maps an action type plus battlesprite to one of
 * them. Attack and use-item types index from zero by battlesprite, dodges index from a separate
 * dodge block, and any type at or above the specials start is used directly as the index.
 */
namespace SF2.Core.Data.Graphics;

using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;

public sealed record BattlesceneAnimations(
    ImmutableArray<AllyAnimation> Allies,
    ImmutableArray<EnemyAnimation> Enemies)
{
	public const int TypeAttack = 0;
	public const int TypeDodge = 1;
	public const int TypeUseItem = 2;

	public const int AllyDodgesStart = 0x28;
	public const int AllySpecialsStart = 0x50;
	public const int EnemyDodgesStart = 0x3C;
	public const int EnemySpecialsStart = 0x76;

	private const int BattlespriteKnte = 2;

	private const int BattlespritePldn = 13;
	private const int BattlespritePgnt = 17;

	private const int WeaponSpear = 12;
	private const int WeaponJavelin = 13;

	public AllyAnimation Ally(int type, int battlesprite, int weaponSprite)
    {
		// Only these three battlesprites have a special animation; every other gets -1, which
		// turns off the special branch below.
		int special = battlesprite switch
		{
			BattlespriteKnte => AllySpecialsStart,
			BattlespritePldn => AllySpecialsStart + 1,
			BattlespritePgnt => AllySpecialsStart + 2,
			_ => -1,
		};
		// Example: an attack by battlesprite 13 with weapon 12 picks 0x51, while a dodge by
		// battlesprite 5 picks 0x28 + 5 = 45.
		int index =
			type == TypeAttack && special >= 0 && weaponSprite is >= WeaponSpear and <= WeaponJavelin ? special :
			type >= AllySpecialsStart ? type :
			(type == TypeDodge ? AllyDodgesStart : 0) + battlesprite;

		if (index < 0 || index >= Allies.Length)
        	throw new NotSupportedException($"Ally animation {index} does not exist.");

		return Allies[index];
    }

    public EnemyAnimation Enemy(int type, int battlesprite)
    {
		// Same lookup order as allies, but without the weapon-based special case.
		int index =
			type >= EnemySpecialsStart ? type :
			(type == TypeDodge ? EnemyDodgesStart : 0) + battlesprite;

		if (index < 0 || index >= Enemies.Length)
        	throw new NotSupportedException($"Enemy animation {index} does not exist.");

		return Enemies[index];
    }
}
