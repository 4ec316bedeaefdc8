namespace SF2.Core.Battle.Loop;

/// <summary>
/// The allied party from the slot flags a save carries: bits 0-29 joined,
/// bits 32-61 fielded. Read-only - no mutation path, so a battle can never
/// leave a player's party sets changed.
/// </summary>
public static class BattleParty
{
    public const int JoinedFlagsStart = 0;
    public const int ActiveFlagsStart = 32;
    public const int AllySlots = 30;

    public static IReadOnlyList<int> Members(BattleState state)
    {
        // Duplicate flags collapse here, and each slot check becomes a set lookup.
        var set = state.SetFlags.ToHashSet();
        var members = new List<int>();
        for (var slot = 0; slot < AllySlots; slot++)
        {
            // Slot 3, for example, is fielded only when flags 3 and 35 are both set.
            if (set.Contains(slot + JoinedFlagsStart)
                && set.Contains(slot + ActiveFlagsStart))
            {
                members.Add(slot);
            }
        }
        // Slots come out in ascending order, so Leader picks the lowest fielded slot.
        return members;
    }

    /// <summary>Not-fielded joined slots - the in-battle switch list.</summary>
    public static IReadOnlyList<int> Reserve(BattleState state)
    {
        var set = state.SetFlags.ToHashSet();
        var reserve = new List<int>();
        for (var slot = 0; slot < AllySlots; slot++)
        {
            // A fielded flag without its joined flag leaves the slot in neither list.
            if (set.Contains(slot + JoinedFlagsStart)
                && !set.Contains(slot + ActiveFlagsStart))
            {
                reserve.Add(slot);
            }
        }
        return reserve;
    }

    /// <summary>
    /// The first fielded slot is the leader, or slot 0 when none is fielded.
    /// </summary>
    public static int Leader(BattleState state) => Members(state).DefaultIfEmpty(0).First();
}
