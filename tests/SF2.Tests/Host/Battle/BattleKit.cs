using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Host.Battle;
using static SF2.Tests.Core.TinyBattle;

namespace SF2.Tests.Host.Battle;

/// <summary>
/// The tiny battle (<see cref="SF2.Tests.Core.TinyBattle"/>) with what the menus and the battle's end
/// read: a herb and a sword (attack +5) for class 0, a fire spell at two levels, Egress, the enemy's
/// gold, the exit tables, and ally 0 fielded as the party's leader.
/// </summary>
static class BattleKit
{
    public const int Herb = 0, Sword = 1;
    public const int Fire = 0, Egress = 10;
    public const int Gold = 25;
    public const int SwordAttack = 5;
    /// <summary>The fire spell's cost at levels 1 and 2, and Egress's.</summary>
    public const int FireMp1 = 2, FireMp2 = 5, EgressMp = 8;

    public static BattleSessionData Data()
    {
        var tiny = SF2.Tests.Core.TinyBattle.Data();
        EquipEffect none = new(EquipEffectCode.None, 0);
        // The table runs to the Nothing item (127), which the equip list names.
        var items = Enumerable.Range(0, 128).Select(i => new ItemDefinition(i, i == 127 ? "Nothing" : "",
            0, 0, 0, 0, ItemTypeFlags.None, SpellEntry.Nothing, [none, none])).ToArray();
        items[Herb] = items[Herb] with { Name = "Herb", EquipFlags = 1, Type = ItemTypeFlags.Consumable };
        items[Sword] = items[Sword] with
        {
            Name = "Sword", EquipFlags = 1, MaxRange = 1, MinRange = 1, Type = ItemTypeFlags.Weapon,
            EquipEffects = [new(EquipEffectCode.IncreaseAtt, SwordAttack), none],
        };
        var names = Enumerable.Repeat("", Egress + 1).ToArray();
        names[Fire] = "Fire";
        names[Egress] = "Egress";
        var spells = new SpellData(
        [
            Spell(0x00, FireMp1, teammates: false, range: 1),
            Spell(0x40, FireMp2, teammates: false, range: 1),
            Spell(Egress, EgressMp, teammates: true, range: 0),
        ], [], [.. names], [], tiny.Battle.Spells.AreaShapes);
        var battle = new BattleData([.. items], spells, tiny.Battle.Classes, [], []);
        return tiny with
        {
            Physical = tiny.Physical with { Items = [.. items], EnemyGold = [Gold] },
            Battle = battle,
            Exits = new BattleExitData([], [], [0]),
        };
    }

    static SpellDefinition Spell(byte entry, byte mp, bool teammates, byte range)
        => new(0, new SpellEntry(entry), mp, 0, new SpellProperties((byte)(teammates ? 0x40 : 0)), range, range, 0, 6);

    /// <summary>The tiny battle's state with ally 0 fielded (flags 0 and 32) and the enemy's spell power set.</summary>
    public static BattleState State(ushort seed = 1234)
    {
        var state = SF2.Tests.Core.TinyBattle.State(seed);
        state.SetFlags = [0, 32];
        state.Combatants[32].SpellPower = 0;
        return state;
    }

    /// <summary>A second ally, slow, standing on (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public static Combatant Neighbour(BattleState state, int x, int y)
    {
        var neighbour = Fighter(1, x, y, hp: 20, defense: 5, agility: 1);
        state.Combatants[1] = neighbour;
        return neighbour;
    }

    /// <summary>The screen's commands over a session of the state, the enemies standing still unless a policy is given.</summary>
    public static BattlePad Pad(BattleState state, IAiTurnPolicy? ai = null)
        => new(new SessionView(new BattleSession(state, Data(), new BattleSessionOptions(EnemyPolicy.StayUntilAiPorted, ai))));

    /// <summary>Ally 0 carries <paramref name="item"/> in its first slot.</summary>
    public static void Carry(BattleState state, int item)
        => state.Combatants[0].Items[0] = new ItemSlot(item, false, false, false, false);

    /// <summary>Ally 0 knows <paramref name="spell"/> up to <paramref name="level"/> and has <paramref name="mp"/> MP.</summary>
    public static void Know(BattleState state, int spell, int level, int mp)
    {
        var ally = state.Combatants[0];
        ally.Spells[0] = new SpellSlot(spell, level);
        (ally.MpMax, ally.Mp) = (10, mp);
    }

    /// <summary>An enemy that strikes ally 0 from where it stands.</summary>
    public sealed class Strike : IAiTurnPolicy
    {
        public TurnAction Decide(BattleState state, int actor, BattleSessionData data, ClassPriorityPolicy classPriority)
        {
            var me = state.Combatants.Single(c => c.Index == actor);
            return new AttackAction(new GridPoint(me.X, me.Y), Ally);
        }
    }
}
