using System;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// One battlescene: its two figures, and everything else the stage has
/// chosen for it.
/// </summary>
/// <remarks>
/// <c>Ally</c> and <c>Enemy</c> are combatant indices; at least one of them
/// is set, and either may be absent.
/// </remarks>
public sealed record BattlesceneChoice(
    int? Ally,
    int? Enemy,
    int Background,
    int? Ground,
    int AllySprite,
    int AllyPalette,
    int? WeaponSprite,
    int WeaponPalette,
    int EnemySprite,
    int EnemyPalette)
{
    public bool AllyStatic { get; init; }

    public bool EnemyStatic { get; init; }
}

/// <summary>SF2's 2D battle scenes: the graphics that make them up.</summary>
public static class BattlesceneSelection
{
    /// <summary><c>SPRITE_ZEON</c>.</summary>
    public const int ZeonSprite = 53;

    private const int EnemyZeon = 98;

    private const int MovetypeFlying = 5;
    private const int MovetypeHovering = 6;

    /// <summary>The battlescene of <paramref name="actor"/> attacking <paramref name="target"/>.</summary>
    /// <remarks>
    /// The actor is always shown on its own side. The target is shown only
    /// when it stands on the other side and the action is not ranged.
    /// </remarks>
    public static BattlesceneChoice ForAction(
        BattleState state, BattleData data, BattlesceneTables tables,
        int actor, int? target, bool ranged)
    {
        int? ally = null, enemy = null;
        if (!BattlefieldGrid.IsEnemy(actor))
        {
            ally = actor;
            // A ranged action shows the actor alone, and a target on the actor's own side is never
            // shown.
            if (target is { } b && BattlefieldGrid.IsEnemy(b) && !ranged) enemy = b;
        }
        else
        {
            enemy = actor;
            if (target is { } b && !BattlefieldGrid.IsEnemy(b) && !ranged) ally = b;
        }
        return Select(state, data, tables, ally, enemy);
    }

    /// <summary>
    /// The battlescene showing an ally and an enemy, either of which may be
    /// absent.
    /// </summary>
    public static BattlesceneChoice Select(
        BattleState state,
        BattleData data,
        BattlesceneTables tables,
        int? ally, int? enemy)
    {
        if (ally is null && enemy is null)
            throw new NotSupportedException(
                "A battlescene with neither an ally nor an enemy has no background to derive.");

        // The backdrop follows the enemy when one is shown, so an ally facing an enemy stands on
        // the enemy's backdrop; only a lone ally uses his own.
        int background = Background(state, tables, enemy ?? ally!.Value);

        int? ground = null;
        int allySprite = 0, allyPalette = 0;
        int? weaponSprite = null;
        int weaponPalette = 0;
        if (ally is { } a)
        {
            var combatant = BattlefieldGrid.CombatantAt(state, a);
            (allySprite, allyPalette) = AllyFigure(tables, a, combatant);

            // Flying and hovering allies get no ground strip. Others get the background their own
            // cell would give, which can differ from the scene's backdrop.
            bool floats = combatant.MoveType is MovetypeFlying or MovetypeHovering;
            if (!floats) ground = Background(state, tables, a);

            int? weapon = BattlefieldRanges.EquippedWeapon(data, combatant);
            // Weapon items 26 to 109 map to rows 0 to 83 of the weapon table, so item 30 reads row
            // 4. A sprite of 255 marks a weapon with no figure.
            if (weapon is >= 26 and <= 109 &&
                tables.Weapons[weapon.Value - 26] is { Sprite: not 255 } choice)
            {
                weaponSprite = choice.Sprite;
                weaponPalette = choice.Palette;
            }
        }

        int enemySprite = 0, enemyPalette = 0;
        if (enemy is { } e)
        {
            var combatant = BattlefieldGrid.CombatantAt(state, e);
            var type = combatant.EnemyType;
            if (type is null || type.Value < 0 || type.Value >= tables.Enemies.Length)
                throw new NotSupportedException(
                    $"Enemy combatant {e} has no enemy type with a battlesprite.");
            enemySprite = tables.Enemies[type.Value].Sprite;
            enemyPalette = tables.Enemies[type.Value].Palette;
        }

        return new BattlesceneChoice(ally, enemy, background, ground,
                                     allySprite, allyPalette,
                                     weaponSprite, weaponPalette, enemySprite, enemyPalette)
        {
            AllyStatic = ally is not null && tables.StaticAllySprites.Contains(allySprite),
            EnemyStatic = enemy is not null && tables.StaticEnemySprites.Contains(enemySprite),
        };
    }

    /// <summary>
    /// The combatant's own figure: the row for his class, or none.
    /// </summary>
    private static (int Sprite, int Palette) AllyFigure(BattlesceneTables tables, int ally, Combatant c)
    {
        if (ally >= 30)
            throw new NotSupportedException(
                $"Ally {ally} has no row in table_AllyBattlesprites.");

        // Each ally owns three consecutive rows, one per class he may hold. Ally 2 reads rows 6, 7
        // and 8.
        for (int k = 0; k < 3; k++)
        {
            var row = tables.Allies[ally * 3 + k];
            if (c.Class == row.Class) return (row.Sprite, row.Palette);
        }
        // If no row matches his current class, sprite 0 and palette 0 are used.
        return (0, 0);
    }

    /// <summary>The background a scene is shown on.</summary>
    /// <remarks>
    /// The Zeon enemy has his own background; otherwise the battle's custom
    /// background is used, or, where it has none, that of the terrain under
    /// the combatant.
    /// </remarks>
    public static int Background(BattleState state, BattlesceneTables tables, int combatant)
    {
        var c = BattlefieldGrid.CombatantAt(state, combatant);

        // Zeon's backdrop takes precedence over any custom or terrain background.
        if (BattlefieldGrid.IsEnemy(combatant) && c.EnemyType == EnemyZeon)
            return 27;

        if (state.Battle is not { } battle)
            throw new NotSupportedException(
                "The state does not say which battle it is, so its custom background is not known.");
        if (battle < 0 || battle >= tables.CustomBackgrounds.Length)
            throw new NotSupportedException(
                $"Battle {battle} has no row in table_CustomBackgrounds.");

        int custom = tables.CustomBackgrounds[battle];
        // 255 means the battle has no custom background.
        if (custom != 255) return custom;

        BattlefieldGrid.RequireCells(state.Scratch.Terrain, "terrain");
        if (!BattlefieldGrid.InField(c.X, c.Y))
            throw new BattlesceneStateException(
                $"Combatant {combatant} stands on no battlefield cell ({c.X},{c.Y}) when its scene's background is chosen: the state handed to the scene is wrong.");
        // Only the low four bits give the terrain type, so the index stays within 0 to 15.
        int cell = state.Scratch.Terrain[BattlefieldGrid.Cell(c.X, c.Y)] & 15;
        return tables.TerrainBackgrounds[cell];
    }
}
