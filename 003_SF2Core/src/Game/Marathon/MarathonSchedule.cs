namespace SF2.Core.Game.Marathon;

/// <summary>
/// The schedule the battle randomizer follows: when each battle can be played, and what the
/// party holds by then. Transcribed from the original game's scripts.
/// </summary>
public sealed class MarathonSchedule
{
    /// <summary>The vanilla build's schedule's identifier.</summary>
    public const string VanillaId = "vanilla";

    /// <summary>
    /// The lists are kept as passed, without checks. An empty battle list makes First throw, and a
    /// repeated battle number is only ever found at its first entry.
    /// </summary>
    public MarathonSchedule(
        string id,
        IReadOnlyList<MarathonBattle> battles,
        IReadOnlyList<MarathonJoin> initialJoins,
        IReadOnlyList<MarathonShop> shops,
        IReadOnlyList<MarathonExclusion> exclusions,
        IReadOnlyList<string> notes)
    {
        Id = id;
        Battles = battles;
        InitialJoins = initialJoins;
        Shops = shops;
        Exclusions = exclusions;
        Notes = notes;
    }

    public string Id { get; }

    /// <summary>Battles in story order.</summary>
    public IReadOnlyList<MarathonBattle> Battles { get; }

    /// <summary>Who joins the party before the first battle.</summary>
    public IReadOnlyList<MarathonJoin> InitialJoins { get; }
    public IReadOnlyList<MarathonShop> Shops { get; }

    /// <summary>
    /// Join sites, native calls, unlock-flag writers and shop handlers that the schedule leaves
    /// out, with the reason.
    /// </summary>
    public IReadOnlyList<MarathonExclusion> Exclusions { get; }

    public IReadOnlyList<string> Notes { get; }

    /// <summary>The first battle in story order.</summary>
    public int First => Battles[0].Battle;

    public MarathonBattle? Find(int battle)
    {
        foreach (var b in Battles)
            if (b.Battle == battle)
                return b;
        return null;
    }

    /// <summary>
    /// A battle not in the schedule reads as not optional.
    /// </summary>
    public bool IsOptional(int battle) => Find(battle)?.Optional ?? false;

    /// <summary>
    /// The battle played after it in story order, or <c>null</c> when it is the last one or not
    /// in the schedule.
    /// </summary>
    public int? Next(int battle)
    {
        // Goes by list position, not by number: 44 follows 19, and 0 follows 43.
        for (int i = 0; i < Battles.Count; i++)
            if (Battles[i].Battle == battle)
                return i + 1 < Battles.Count ? Battles[i + 1].Battle : null;
        return null;
    }

    public IReadOnlyList<MarathonJoin> JoinsAfter(int battle) => Find(battle)?.Joins ?? Array.Empty<MarathonJoin>();

    /// <summary>Shops whose town has been reached by the time <paramref name="battle"/> starts.</summary>
    public IReadOnlyList<MarathonShop> ShopsBefore(int battle)
    {
        int position = Position(battle);
        if (position < 0)
            return Array.Empty<MarathonShop>();

        var result = new List<MarathonShop>();
        foreach (var shop in Shops)
        {
            int first = Position(shop.FirstBattle);
            // LastBattle is inclusive, and null means the shop stays open to the end. If a shop's
            // first or last battle is not scheduled, Position gives -1 and the shop never shows.
            int last = shop.LastBattle is int closed ? Position(closed) : int.MaxValue;
            if (first >= 0 && first <= position && position <= last)
                result.Add(shop);
        }
        return result;
    }

    private int Position(int battle)
    {
        for (int i = 0; i < Battles.Count; i++)
            if (Battles[i].Battle == battle)
                return i;
        return -1;
    }

    /// <summary>
    /// Built once, on first use of the type, and then shared.
    /// </summary>
    public static MarathonSchedule Vanilla { get; } = VanillaSchedule.Create();
}
