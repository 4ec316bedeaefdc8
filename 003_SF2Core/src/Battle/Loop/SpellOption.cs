namespace SF2.Core.Battle.Loop;

/// <summary>One row of a Magic menu.</summary>
public sealed record SpellOption(
    int Slot,
    int Spell,
    int Level,
    string Name,
    int MpCost,
    bool Affordable);
