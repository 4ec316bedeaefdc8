using SF2.Core.Battle;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Combat portrait frame selected from a promotion class byte.
/// </summary>
/// <remarks>
/// Certain classes of an allied combatant map to a dedicated portrait frame.
/// Every other index is returned verbatim; the caller supplies
/// already-resolved party members.
/// </remarks>
public static class PromotedPortraits
{
    /// <summary>Number of party slots with class-aware portraits.</summary>
    public const int AllyCount = 30;

    /// <summary>The portrait frame index selected for a combatant using a portrait.</summary>
    public static int Drawn(int portrait, IEnumerable<Combatant> combatants)
    {
        ArgumentNullException.ThrowIfNull(combatants);
        // Indices 0 through 30 inclusive are looked up. Negative indices and any above 30 come
        // back unchanged, and the sequence is not enumerated.
        if (portrait is < 0 or > AllyCount)
        {
            return portrait;
        }

        // Only the first ally with this index counts. Enemies that share the index are ignored.
        Combatant? combatant = combatants.FirstOrDefault(c => c.Side == Side.Ally && c.Index == portrait);
        // With no matching ally, Class is null and falls to the default arm, which returns the
        // portrait as given.
        return combatant?.Class switch
        {
            12 => 47,
            26 => 48,
            24 => 49,
            27 => 50,
            28 => 51,
            _ => portrait,
        };
    }
}
