/*
 * Builds the fixture the core and host tests share: a 48x48 field held as flat 2304-byte arrays
 * indexed through Cell, with the ally in slot 0 at (2,2), the foe in slot 32 at (5,2) on a forest,
 * and a wall at (2,3). Data holds only the tables an attack and a move read, so other lookups have
 * nothing to find. Slots 0 to 31 carry combatant indices 0 to 31, and slots 32 to 63 carry 128 to
 * 159, which is why Foe, 128, lives in slot 32. State builds new arrays on every call, so a test
 * can change them freely.
 */
using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Tests.Core;

/// <summary>
/// A one-ally, one-enemy battle on a plain 48x48 field: the tables hold only what an attack and a
/// move read (one critical row that never fires, range rings 0 and 1, three terrain kinds).
/// </summary>
internal static class TinyBattle
{
    /// <summary>
    /// Combatant indices, not slots: Ally is slot 0 and Foe is slot 32.
    /// </summary>
    public const int Ally = 0;
    public const int Foe = 128;

    /// <summary>Terrain kinds: plain (cost 2, land effect 0), forest (cost 3, land effect 1),
    /// hill (cost 4, land effect 2) and wall (blocked).</summary>
    public const byte Plain = 0, Forest = 1, Hill = 2, Wall = 3;

    public static readonly GridPoint AllyAt = new(2, 2);
    public static readonly GridPoint FoeAt = new(5, 2);
    public static readonly GridPoint WallAt = new(2, 3);

    public static LandEffectTable LandEffects()
    {
        // The terrain kind is i % TerrainTypes, so every move type's row gets the same costs. Each
        // byte's high hex digit is the land effect and its low digit the cost, as in the summary
        // above (0x13: effect 1, cost 3). 0x0F goes to the wall and to every other kind.
        var cells = new LandEffectMoveCost[LandEffectTable.MoveTypes * LandEffectTable.TerrainTypes];
        for (int i = 0; i < cells.Length; i++)
            cells[i] = new LandEffectMoveCost((i % LandEffectTable.TerrainTypes) switch
            {
                Plain => 0x02,
                Forest => 0x13,
                Hill => 0x24,
                _ => 0x0F,
            });
        return new LandEffectTable(cells.ToImmutableArray());
    }

    public static BattleSessionData Data()
    {
        var items = ImmutableArray<ItemDefinition>.Empty;
        // The single critical row has a chance of 0 and so never fires.
        ImmutableArray<CriticalHitDefinition> criticals = [new CriticalHitDefinition(0, 0, 0)];
        var physical = new PhysicalAttackTables(items, criticals, LandEffects(), [], [0]);
        // Ring 0 is the caster's own square; ring 1 is its four orthogonal neighbours.
        ImmutableArray<SpellAreaShape> rings =
        [
            new([(0, 0)]),
            new([(0, -1), (-1, 0), (1, 0), (0, 1)]),
        ];
        var spells = new SpellData([], [], [], [], rings);
        var classes = new ClassData([], criticals, new PromotionData([], [], [], [], []), []);
        var battle = new BattleData(items, spells, classes, [], []);
        // One setup, for battle 0, which is the battle State sets.
        return new BattleSessionData(physical, battle, [new BattleSetup(0, [], [], [], [])], [], []);
    }

    /// <summary>
    /// The ally quick (agility 60, move 4) and the enemy slow (agility 5) on a forest, so the ally
    /// acts first; a wall stands next to the ally.
    /// </summary>
    public static BattleState State(ushort seed)
    {
        var combatants = new Combatant[64];
        for (int slot = 0; slot < 64; slot++)
            combatants[slot] = Fighter(slot < 32 ? slot : 128 + slot - 32, -1, -1, hp: 0);
        combatants[0] = Fighter(Ally, AllyAt.X, AllyAt.Y, hp: 20, attack: 20, defense: 5, agility: 60, move: 4);
        combatants[32] = Fighter(Foe, FoeAt.X, FoeAt.Y, hp: 30, attack: 8, defense: 14, agility: 5);
        // 48 * 48 = 2304 squares, all plain (0) unless set below.
        var terrain = new byte[2304];
        terrain[Cell(FoeAt)] = Forest;
        terrain[Cell(WallAt)] = Wall;
        return new BattleState
        {
            Battle = 0,
            Combatants = combatants,
            Rng = new RngState(seed, 0),
            DealsItems = new byte[64],
            Scratch = new BattleScratch
            {
                BattlesceneActors = new byte[6],
                MoveCosts = new byte[16],
                TotalMoveCostGrid = new byte[2304],
                MovableGrid = new byte[2304],
                OccupantGrid = new byte[2304],
                Terrain = terrain,
                LevelUpResult = new byte[8],
            },
        };
    }

    /// <summary>
    /// Row-major on the 48-wide field: FoeAt (5,2) is 2 * 48 + 5 = 101.
    /// </summary>
    public static int Cell(GridPoint p) => p.Y * 48 + p.X;

    public static Combatant Fighter(int index, int x, int y, int hp,
        int attack = 0, int defense = 0, int agility = 0, int move = 3, int moveType = 0)
    {
        // An index from 128 up makes an enemy: it has no name or class and enemy type 0, while an
        // ally gets class 0 and the name "ally n".
        bool enemy = index >= 128;
        return new Combatant
        {
            Index = index,
            Side = enemy ? Side.Enemy : Side.Ally,
            Name = enemy ? null! : $"ally {index}",
            Class = enemy ? null : 0,
            EnemyType = enemy ? 0 : null,
            Kills = 0,
            Defeats = 0,
            Level = 1,
            X = x,
            Y = y,
            HpMax = hp,
            Hp = hp,
            MoveType = moveType,
            Attack = new Stat(attack, attack),
            Defense = new Stat(defense, defense),
            Agility = new Stat(agility, agility),
            Move = new Stat(move, move),
            Items = [.. Enumerable.Repeat(new ItemSlot(127, false, false, false, false), 4)],
            Spells = [.. Enumerable.Repeat(new SpellSlot(63, 1), 4)],
        };
    }
}
