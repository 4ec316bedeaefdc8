using SF2.Core.Text;

namespace SF2.Core.Data;

/// <summary>
/// A single spell record as parsed from the spell table.
/// </summary>
public sealed record SpellDefinition(
    int TableIndex,
    SpellEntry Entry,
    byte MpCost,
    byte Animation,
    SpellProperties Properties,
    byte MaxRange,
    byte MinRange,
    byte Radius,
    byte Power);

/// <summary>
/// Packed properties byte of a spell record.
/// </summary>
public readonly record struct SpellProperties(byte Raw)
{
    /// <summary>Spell kind, taken from the low two bits.</summary>
    public SpellKind Kind => (SpellKind)(Raw & 0x03);

    /// <summary>True if the spell targets teammates.</summary>
    public bool TargetsTeammates => (Raw & 0x40) != 0;

    /// <summary>True if the spell is blocked by Silence.</summary>
    public bool AffectedBySilence => (Raw & 0x80) != 0;
}
