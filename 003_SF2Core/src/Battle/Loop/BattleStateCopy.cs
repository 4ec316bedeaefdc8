/*
 * Builds a what-if copy of a battle state so that nothing mutable is shared with the live one.
 * Clone(BattleState) makes a new state in which each array-valued member is copied into a fresh
 * collection, and Rng, Options and the battle, map and area references are carried over as they
 * are. Combatants, the scratch record, its AI targeting block and the battlescene frame are nested
 * objects, so they go through the private overloads below. Null AI targeting and null battlescene
 * frames stay null. NaturalStart clones its input this way before rewriting Bowie, so the caller's
 * state is left unchanged.
 */
namespace SF2.Core.Battle.Loop;

/// <summary>Deep copies of the battle state, so a what-if probe can never touch the live array
/// (the arrays are what is mutable; everything else on <see cref="BattleState"/> is immutable).</summary>
public static class BattleStateCopy
{
    /// <summary>Deep-copies a battle state: every array (and the arrays nested inside the
    /// scratch and battlescene records) is copied, so the result shares no mutable storage.</summary>
    public static BattleState Clone(BattleState s) => new()
    {
        Battle = s.Battle,
        Map = s.Map,
        Area = s.Area,
        Combatants = [.. s.Combatants.Select(Clone)],
        TurnOrder = [.. s.TurnOrder],
        CurrentTurn = s.CurrentTurn,
        Rng = s.Rng,
        SetFlags = [.. s.SetFlags],
        Gold = s.Gold,
        DealsItems = [.. s.DealsItems],
        CaravanItems = [.. s.CaravanItems],
        EnemyItemDropFlags = [.. s.EnemyItemDropFlags],
        Ai = new AiMemory([.. s.Ai.LastTarget], [.. s.Ai.Memory], s.Ai.NewlyTriggeredRegions),
        Options = s.Options,
        Scratch = Clone(s.Scratch),
        Battlescene = s.Battlescene is null ? null : Clone(s.Battlescene),
    };

    /// <summary>
    /// Copies each combatant property by hand, and Items and Spells get new arrays, so stat
    /// rewrites on the copy never reach the original. A property added to Combatant must also be
    /// added here, or the clone silently gets that property's default value.
    /// </summary>
    private static Combatant Clone(Combatant c) => new()
    {
        Index = c.Index, Side = c.Side, Name = c.Name, Class = c.Class, SpellPower = c.SpellPower,
        Level = c.Level, HpMax = c.HpMax, Hp = c.Hp, MpMax = c.MpMax, Mp = c.Mp,
        Attack = c.Attack, Defense = c.Defense, Agility = c.Agility, Move = c.Move,
        Resistance = c.Resistance, Prowess = c.Prowess, Items = [.. c.Items], Spells = [.. c.Spells],
        Status = c.Status, X = c.X, Y = c.Y, Exp = c.Exp, MoveType = c.MoveType,
        AiCommandSet = c.AiCommandSet, Kills = c.Kills, Defeats = c.Defeats,
        PrimaryOrder = c.PrimaryOrder, SecondaryOrder = c.SecondaryOrder,
        Activation = c.Activation, Region1 = c.Region1, Region2 = c.Region2, EnemyType = c.EnemyType,
    };

    /// <summary>
    /// Gives the move string, targets, move-cost and occupancy grids, and terrain their own arrays.
    /// A null AiTargeting stays null, and any other value is copied through the overload below.
    /// </summary>
    private static BattleScratch Clone(BattleScratch s) => new()
    {
        Action = s.Action, MoveString = [.. s.MoveString], Targets = [.. s.Targets],
        DeadCombatants = [.. s.DeadCombatants], BattlesceneGold = s.BattlesceneGold,
        BattlesceneExp = s.BattlesceneExp, BattlesceneAttackType = s.BattlesceneAttackType,
        BattlesceneSpellIndex = s.BattlesceneSpellIndex, BattlesceneSpellLevel = s.BattlesceneSpellLevel,
        BattlesceneItem = s.BattlesceneItem, LevelUpResult = [.. s.LevelUpResult],
        BattlesceneActors = [.. s.BattlesceneActors], MoveCosts = [.. s.MoveCosts],
        TotalMoveCostGrid = [.. s.TotalMoveCostGrid], MovableGrid = [.. s.MovableGrid],
        OccupantGrid = [.. s.OccupantGrid], Terrain = [.. s.Terrain],
        AiTargeting = s.AiTargeting is null ? null : Clone(s.AiTargeting),
    };

    /// <summary>
    /// Copies the three target counts, the item slot and the spell by value, and gives each target,
    /// movement and priority list a fresh array.
    /// </summary>
    private static AiTargetingScratch Clone(AiTargetingScratch a) => new()
    {
        AttackTargetCount = a.AttackTargetCount, SpellTargetCount = a.SpellTargetCount,
        ItemTargetCount = a.ItemTargetCount, ItemSlot = a.ItemSlot, Spell = a.Spell,
        AttackTargets = [.. a.AttackTargets], SpellTargets = [.. a.SpellTargets],
        ItemTargets = [.. a.ItemTargets], AttackMovement = [.. a.AttackMovement],
        SpellMovement = [.. a.SpellMovement], ItemMovement = [.. a.ItemMovement],
        AttackPriorities = [.. a.AttackPriorities], SpellPriorities = [.. a.SpellPriorities],
        ItemPriorities = [.. a.ItemPriorities],
    };

    /// <summary>
    /// Copies the frame's flags by value and gives CombatantHp and Unnamed new arrays. It is
    /// reached only when the state's Battlescene is non-null.
    /// </summary>
    private static BattlesceneFrame Clone(BattlesceneFrame f) => new()
    {
        CombatantHp = [.. f.CombatantHp],
        DebugDodge = f.DebugDodge, DebugCritical = f.DebugCritical, DebugDouble = f.DebugDouble,
        DebugCounter = f.DebugCounter, ExplodingActor = f.ExplodingActor, Explode = f.Explode,
        SpecialCritical = f.SpecialCritical, IneffectiveAttackToggle = f.IneffectiveAttackToggle,
        DoubleAttack = f.DoubleAttack, CounterAttack = f.CounterAttack, SilencedActor = f.SilencedActor,
        StunInaction = f.StunInaction, CurseInaction = f.CurseInaction, MuddledActor = f.MuddledActor,
        TargetIsOnSameSide = f.TargetIsOnSameSide, RangedAttack = f.RangedAttack, Dodge = f.Dodge,
        TargetDies = f.TargetDies, CriticalHit = f.CriticalHit, InflictAilment = f.InflictAilment,
        Cutoff = f.Cutoff, Unnamed = [.. f.Unnamed],
    };
}
