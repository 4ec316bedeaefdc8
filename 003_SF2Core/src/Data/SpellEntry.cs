namespace SF2.Core.Data;

/// <summary>
/// A spell as parties and enemies carry it: one byte holding the Index into
/// table_SpellDefinitions in Bits 0-5 and a Level-1 cast level in Bits 6-7.
/// Index 0x3F marks a "nothing" slot.
/// </summary>
public readonly record struct SpellEntry(byte Raw)
{
    public const int NothingIndex = 0x3F;

    public static SpellEntry Nothing => new(NothingIndex);

    public int Index => Raw & 0x3F;

    /// <summary>Cast level, 1-4.</summary>
    public int Level => (Raw >> 6) + 1;

    /// <summary>
    /// Ignores the level bits, so 0x3F and 0xFF both count as nothing.
    /// </summary>
    public bool IsNothing => Index == NothingIndex;

    public override string ToString() => IsNothing ? "nothing" : $"spell {Index} lv{Level}";
}
