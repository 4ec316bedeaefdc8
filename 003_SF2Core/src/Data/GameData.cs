using System;
using System.Collections.Immutable;

namespace SF2.Core.Data;

public readonly record struct StartingItem(byte Raw)
{
    public const int NothingIndex = 0x7F;

    /// <summary>
    /// The low seven bits hold the item index, so raw 0x85 gives index 5 with the equipped bit set.
    /// </summary>
    public int Index => Raw & NothingIndex;

    public bool Equipped => (Raw & 0x80) != 0;

    /// <summary>
    /// The equipped bit is ignored here, so both 0x7F and 0xFF mark an empty slot.
    /// </summary>
    public bool IsNothing => Index == NothingIndex;
}

/// <summary>Starting configuration of one ally unit.</summary>
public sealed record AllyStartData(
    int Class,
    int Level,
    ImmutableArray<StartingItem> Items);

public readonly record struct StatGrowth(GrowthCurveKind Curve, byte Start, byte Projected);

/// <summary>A spell learned at the given level.</summary>
public readonly record struct SpellLearning(byte Level, SpellEntry Spell);

/// <summary>One growth block of an ally.</summary>
public sealed record ClassGrowth(
    int Class,
    StatGrowth Hp,
    StatGrowth Mp,
    StatGrowth Att,
    StatGrowth Def,
    StatGrowth Agi,
    ImmutableArray<SpellLearning>? Spells)
{
    /// <summary>A block without its own spell list uses the first block's list.</summary>
    public bool UsesFirstSpellList => Spells is null;
}

/// <summary>The growth blocks owned by one ally.</summary>
public sealed record AllyGrowth(ImmutableArray<ClassGrowth> Blocks)
{
    /// <summary>Returns the block's spell list, or the first block's list when the block has none.</summary>
    public ImmutableArray<SpellLearning> ResolveSpells(ClassGrowth block)
        => block.Spells ?? (Blocks[0].Spells
            ?? throw new InvalidOperationException("The first block of an ally cannot refer to itself."));
}

public readonly record struct GrowthCurveStep(ushort TotalGained, ushort GainedThisLevel);

/// <summary>Derived cumulative growth for levels 02 through 30.</summary>
public sealed record GrowthCurve(
    GrowthCurveKind Kind,
    ImmutableArray<GrowthCurveStep> Steps)
{
    /// <summary>
    /// One step per level from 2 through 30 inclusive.
    /// </summary>
    public const int StepCount = 29;

    /// <summary>
    /// Level 2 reads Steps[0] and level 30 reads Steps[28]; levels outside that range fall outside
    /// the 29 steps.
    /// </summary>
    public GrowthCurveStep ForLevel(int level) => Steps[level - 2];
}
