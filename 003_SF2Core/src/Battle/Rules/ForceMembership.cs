namespace SF2.Core.Battle.Rules;

/// <summary>
/// Force membership, as specified by SF2DISASM <c>UpdateForce</c>, <c>JoinForce</c> and <c>JoinBattleParty</c>
/// (code/characters/unitrecruitment/joinforce.asm).
/// </summary>
public static class ForceMembership
{
    private const int AllySlots = 30;
    private const int JoinedFlagsStart = 0;
    private const int ActiveFlagsStart = 32;
    private const int ForceMaxSize = 12;

    /// <summary>
    /// <c>UpdateForce</c>: the force member list, the joined allies in slot order.
    /// </summary>
    /// <remarks>
    /// The list is written to the scratch block's target list.
    /// </remarks>
    public static void UpdateForce(BattleState state)
    {
        var members = new List<byte>();
        // Only slots 0 to 29 are scanned, so flags 30 and 31 never add a member.
        for (var ally = 0; ally < AllySlots; ally++)
        {
            if (GameFlags.Check(state, JoinedFlagsStart + ally))
            {
                members.Add((byte)ally);
            }
        }

        // This overwrites the same scratch target list that enemy spawning fills.
        state.Scratch.Targets = members.ToArray();
    }

    /// <summary>The party size of <c>JoinForce</c>: joined <em>and</em> active allies.</summary>
    private static int BattlePartySize(BattleState state)
    {
        var size = 0;
        for (var ally = 0; ally < AllySlots; ally++)
        {
            if (GameFlags.Check(state, JoinedFlagsStart + ally) && GameFlags.Check(state, ActiveFlagsStart + ally))
            {
                size++;
            }
        }

        return size;
    }

    /// <summary>
    /// <c>JoinForce</c>: set the ally's joined flag, update the force list, and join the battle party while it has room.
    /// </summary>
    public static void JoinForce(BattleState state, int ally)
    {
        // The joined flag number is the ally number itself. Ally 3 sets flag 3, and its party flag
        // is 35.
        GameFlags.Set(state, ally & 255);
        UpdateForce(state);
        // The new ally's party flag is not yet set, so it is not counted. With 11 joined and
        // active allies it joins as the 12th; with 12 it does not.
        if (BattlePartySize(state) < ForceMaxSize)
        {
            JoinBattleParty(state, ally);
        }
    }

    /// <summary>
    /// <c>JoinBattleParty</c>: set the ally's party-active flag (32 + ally), without a party size check.
    /// </summary>
    public static void JoinBattleParty(BattleState state, int ally)
        => GameFlags.Set(state, ActiveFlagsStart + (ally & 255));
}

/// <summary>
/// <c>SetGameFlag</c>/<c>ClearGameFlag</c>/<c>CheckGameFlag</c> (SF2DISASM code/common/checkgameflag.asm) over the
/// 1024-flag set, kept as a sorted array of the set flags.
/// </summary>
internal static class GameFlags
{
    /// <summary>
    /// Flag numbers wrap, so 1024 reads as flag 0.
    /// </summary>
    private const int FlagMask = 1023;

    /// <summary>
    /// <c>CheckGameFlag</c>: the bit test of <c>flag &amp; 1023</c> in the set-flag set.
    /// </summary>
    public static bool Check(BattleState state, int flag)
        => Array.BinarySearch(state.SetFlags, flag & FlagMask) >= 0;

    /// <summary>
    /// <c>SetGameFlag</c>: set the bit of <c>flag &amp; 1023</c>.
    /// </summary>
    public static void Set(BattleState state, int flag)
    {
        flag &= FlagMask;
        // Skipping a flag that is already set keeps the array free of duplicates.
        if (Check(state, flag))
        {
            return;
        }

        var flags = state.SetFlags.Append(flag).ToArray();
        // Check relies on a binary search, so the array must stay sorted after every insert.
        Array.Sort(flags);
        state.SetFlags = flags;
    }

    /// <summary>
    /// <c>ClearGameFlag</c>: clear the bit of <c>flag &amp; 1023</c>.
    /// </summary>
    public static void Clear(BattleState state, int flag)
    {
        flag &= FlagMask;
        if (Check(state, flag))
        {
            // Filtering keeps the remaining flags in order, so the array stays sorted.
            state.SetFlags = state.SetFlags.Where(f => f != flag).ToArray();
        }
    }
}
