using System.Collections.Immutable;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;

namespace SF2.Core.Battle.Setup;

/// <summary>
/// The battle system's ally placement (data/battlesystem/allystart.asm:31 —
/// createcombatants.asm:24-69, battleparty.asm:56, forcemembership.asm:14). A
/// new game's force comes from its start data; between battles it comes
/// straight from the saved game.
/// </summary>
public static class AllyStart
{
    /// <summary>The ally slots: Bowie through Astral, people.asm's PERSON_* (allystart.asm:31).</summary>
    public const int AllySlots = 30;

    /// <summary>The force's members the menus and the battle keep — FORCE_MAX_SIZE.</summary>
    public const int ForceMaxSize = 12;

    /// <summary>GameFlags bit <c>JoinedFlagsStart + ally</c>: the person ever joined the force.</summary>
    public const int JoinedFlagsStart = 0;

    /// <summary>GameFlags bit <c>ActiveFlagsStart + ally</c>: the person is in the battle party.</summary>
    public const int ActiveFlagsStart = 32;

    /// <summary>The low five bits of an ally's class index the class table.</summary>
    private const int ClassMask = 0x1F;
    private const int ClassLastNonPromoted = 11;
    private const int ClassExtraLevel = 20;

    private const int ItemSlots = 4;
    private const int SpellSlots = 4;
    private const int LevelUpResultSize = 8;

    /// <summary>The spell whose learning raises the Prowess double setting.</summary>
    private const byte SpellHeal3 = 0x80;

    /// <summary>Prowess: the critical setting in the low nibble, the double setting above it.</summary>
    private const int ProwessCriticalMask = 0x0F;
    private const int ProwessDoubleShift = 4;

    /// <summary>People Area indices (people.asm:5-37) the routines below name.</summary>
    private const int Bowie = 0;
    private const int Peter = 7;
    private const int Lemon = 28;

    /// <summary>
    /// initializecombatants.asm:24: every ally fresh from the start data, then
    /// Bowie joins the force.
    /// </summary>
    public static void CreateCombatants(BattleState state, BattleData data)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        for (int ally = 0; ally < AllySlots; ally++)
        {
            CreateCombatant(state, ally, data);
        }

        JoinForce(state, Bowie);
    }

    /// <summary>
    /// initializecombatants.asm:44-66 (one slot).
    /// </summary>
    public static void CreateCombatant(BattleState state, int ally, BattleData data)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        if (ally < 0 || ally >= AllySlots)
        {
            throw new ArgumentOutOfRangeException(nameof(ally), ally, $"Not an ally slot (0-{AllySlots - 1}).");
        }

        // Checked before any slot is written, so a state with too few slots is left untouched.
        if (state.Combatants.Length < AllySlots)
        {
            throw new ArgumentException(
                $"The state has {state.Combatants.Length} combatant slots; an ally needs {AllySlots}.",
                nameof(state));
        }

        AllyDefinition definition = data.Allies[ally];
        AllyStartData start = definition.Start;
        Combatant entry = state.Combatants[ally];
        entry.Index = ally;
        entry.Side = Side.Ally;
        entry.Exp = 0;
        entry.Kills = 0;
        entry.Defeats = 0;
        entry.Status = StatusEffects.None;
        entry.Activation = 0;
        entry.Name = definition.Name;
        entry.Class = start.Class;
        entry.Level = start.Level;

        var items = new ItemSlot[ItemSlots];
        for (int slot = 0; slot < ItemSlots; slot++)
        {
            StartingItem item = start.Items[slot];
            items[slot] = new ItemSlot(item.Index, item.Equipped, AiUsable: false, DroppedByEnemy: false, Broken: false);
        }

        entry.Items = items;
        var spells = new SpellSlot[SpellSlots];
        for (int slot = 0; slot < SpellSlots; slot++)
        {
            // Every spell slot starts the same whatever the start data holds; the spells
            // themselves come from InitializeStats.
            spells[slot] = new SpellSlot(63, 1);
        }

        entry.Spells = spells;
        // Class data goes in before the stats, because InitializeStats may raise the Prowess
        // loaded here; the reverse order would drop that raise. The derived stats are computed
        // last, from the finished bases.
        LoadAllyClassData(state, ally, data);
        InitializeStats(state, ally, start.Level, data);
        DerivedStats.UpdateCombatantStats(state, ally, data.Items);
    }

    /// <summary>
    /// initializecombatants.asm:46-55, loadallyclassdata.asm:25: the class table's
    /// movement, resistance, move type, AI command set and Prowess — the Move
    /// and MoveType the battle pathfinding reads.
    /// </summary>
    public static void LoadAllyClassData(BattleState state, int ally, BattleData data)
    {
        Combatant combatant = BattlefieldGrid.CombatantAt(state, ally);
        int raw = combatant.Class ?? throw new InvalidOperationException(
            $"combatant {ally} has no class: only an ally's entry holds one.");
        // Only the low five bits pick the definition, so the class table is read at 0 to 31.
        ClassDefinition definition = data.Classes.Definitions[raw & ClassMask];
        combatant.Move = new Stat(definition.Mov, 0);
        combatant.Resistance = new Stat(definition.Resistance.Raw, 0);
        combatant.MoveType = (byte)definition.MoveType;
        combatant.AiCommandSet = definition.AiCommandSet;
        combatant.Prowess = new Stat(definition.Prowess.Raw, 0);
    }

    /// <summary>
    /// initializecombatants.asm:69: the level-one HP/MP/ATK/DEF/AGL bases, then
    /// the spells learned by the starting level and, where the class has a
    /// growth block, the level-ups replayed up to the starting level.
    /// </summary>
    public static void InitializeStats(BattleState state, int ally, int startingLevel, BattleData data)
    {
        AllyDefinition definition = data.Allies[ally];

        // initializecombatant.asm:43 indexes classstatsblock0 by the ally index — the ROM reads past the table
        // for an ally the first block doesn't cover, so that's refused rather than replicated.
        if (definition.Growth.Blocks.Length == 0)
        {
            throw new InvalidOperationException($"Ally {ally} has no stats block; the ROM would read past its table entry.");
        }

        Combatant combatant = state.Combatants[ally];
        ClassGrowth block = definition.Growth.Blocks[0];
        combatant.Hp = combatant.HpMax = block.Hp.Start;
        combatant.Mp = combatant.MpMax = block.Mp.Start;
        combatant.Attack = combatant.Attack with { Base = block.Att.Start };
        combatant.Defense = combatant.Defense with { Base = block.Def.Start };
        combatant.Agility = combatant.Agility with { Base = block.Agi.Start };
        // Level restarts at 1 whatever the start data said, before the level-ups below are
        // replayed.
        combatant.Level = 1;
        int classIndex = combatant.Class
                         ?? throw new InvalidOperationException($"Ally {ally} has no class.");
        // Uses the unmasked class value. A class at or above ClassLastNonPromoted learns spells as
        // if 20 levels higher: starting level 5 learns everything up to level 25.
        int level = classIndex < ClassLastNonPromoted
            ? startingLevel
            : startingLevel + ClassExtraLevel;
        ClassGrowth blockForClass = data.FindGrowthBlock(ally, classIndex);

        // With no growth block for the class the ally keeps the level-one bases, learns no spells
        // and stays at Level 1.
        if (blockForClass is null)
        {
            return;
        }

        foreach (SpellLearning learning in definition.Growth.ResolveSpells(blockForClass))
        {
            // An entry at exactly the effective level is learned; only higher ones are skipped.
            if (level < learning.Level)
            {
                continue;
            }

            // Each Heal3 entry reached raises Prowess once, before the spell itself is learned.
            if (learning.Spell.Raw == SpellHeal3)
            {
                combatant.Prowess = combatant.Prowess with { Base = RaiseProwessDoubleSetting(combatant.Prowess.Base) };
            }

            LevelUp.LearnSpell(combatant, learning.Spell);
        }

        // The level-up replay needs an eight-byte result block; any other size is replaced.
        if (state.Scratch.LevelUpResult.Length != LevelUpResultSize)
        {
            state.Scratch.LevelUpResult = new byte[LevelUpResultSize];
        }

        // Replays startingLevel - 1 level-ups: starting level 5 gives four; level 1 or below gives
        // none.
        for (int replayed = 1; replayed < startingLevel; replayed++)
        {
            LevelUp.Apply(state, ally, data);
        }
    }

    /// <summary>
    /// checktoworkonspelllearning.asm:327: the double setting one step up, held
    /// at 7, the critical setting kept.
    /// </summary>
    private static int RaiseProwessDoubleSetting(int prowess)
    {
        int critical = prowess & ProwessCriticalMask;
        // Worked: 0x63 keeps critical 3 and moves double 6 to 7, giving 0x73; 0x73 would reach 8
        // and is held at 0x73. The hold applies only when the step lands on exactly 8.
        int doubleCritical = (prowess >> ProwessDoubleShift) + 1;
        if (doubleCritical == 8)
        {
            doubleCritical = 7;
        }

        return (critical | (doubleCritical << ProwessDoubleShift)) & 0xFF;
    }

    /// <summary>
    /// allystart.asm:31's stat and HP/MP part: every living ally, and Peter and
    /// Lemon in any case, back to full HP and MP.
    /// </summary>
    public static void HealLivingAndImmortalAllies(BattleState state, ImmutableArray<ItemDefinition> items)
    {
        ArgumentNullException.ThrowIfNull(state);
        for (int ally = 0; ally < AllySlots; ally++)
        {
            Combatant combatant = state.Combatants[ally];
            // Peter and Lemon are restored even at zero HP; other allies at zero HP stay as they
            // are.
            if (ally == Peter
                || ally == Lemon
                || combatant.Hp != 0)
            {
                combatant.Hp = combatant.HpMax;
                combatant.Mp = combatant.MpMax;
                // Only Stun, Poison and Curse carry over; every other status is cleared.
                combatant.Status = StatusEffects.None with { Stun = combatant.Status.Stun, Poison = combatant.Status.Poison, Curse = combatant.Status.Curse };
                DerivedStats.UpdateCombatantStats(state, ally, items);
            }
        }
    }

    /// <summary>
    /// allystart.asm:99. The living party members take the setup's positions in
    /// turn; members beyond the setup's positions leave the party.
    /// </summary>
    public static void PlaceBattleParty(BattleState state, Data.Battles.BattleSetup setup)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(setup);
        for (int ally = 0; ally < AllySlots; ally++)
        {
            // Every ally starts off the field, so anyone not placed below stays at X = -1.
            state.Combatants[ally].X = -1;
        }

        var members = BattleParty.Members(state);
        int struck = setup.Allies.Length;
        // With no positions nobody is placed and the party is unchanged.
        if (struck == 0)
        {
            return;
        }

        // Both counters count down to a last index. A fallen member uses up a position's count but
        // no coordinates: with three positions and twelve members, the first three stay (the
        // living ones placed in order) and the other nine leave.
        int people = members.Count - 1;
        int positions = struck - 1;
        int next = 0;
        for (int member = 0; ; member++)
        {
            int ally = members[member];
            if (state.Combatants[ally].Hp != 0)
            {
                state.Combatants[ally].X = setup.Allies[next].X;
                state.Combatants[ally].Y = setup.Allies[next].Y;
                next++;
            }

            // The last member has been handled.
            if (--people < 0)
            {
                break;
            }

            // The positions are used up; every member after this one leaves the party.
            if (positions-- == 0)
            {
                for (member++; people >= 0; people--, member++)
                {
                    LeaveBattleParty(state, members[member]);
                }

                break;
            }
        }
    }

    /// <summary>
    /// The person joins the force and, while the party is under
    /// FORCE_MAX_SIZE, the battle party too.
    /// </summary>
    public static void JoinForce(BattleState state, int ally)
    {
        // The joined flag is set even when the party is full; then the person is joined but not
        // active.
        GameFlags.Set(state, JoinedFlagsStart + ally);
        if (BattleParty.Members(state).Count < ForceMaxSize)
        {
            GameFlags.Set(state, ActiveFlagsStart + ally);
        }
    }

    /// <summary>The person leaves the battle party and the field.</summary>
    public static void LeaveBattleParty(BattleState state, int ally)
    {
        // Only the active flag is cleared; the person stays joined.
        GameFlags.Clear(state, ActiveFlagsStart + ally);
        state.Combatants[ally].X = -1;
    }
}
