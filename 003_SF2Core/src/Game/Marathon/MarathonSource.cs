namespace SF2.Core.Game.Marathon;

/// <summary>
/// The position in a listing file that a marathon edit was read from.
/// </summary>
public sealed record MarathonSource(string File, int Line)
{
    public static MarathonSource At(string file, int line) => new(file, line);

    /// <summary>
    /// Formats as file and line joined by a colon, such as "battle.lst:42", so a source can be
    /// quoted in a message as is.
    /// </summary>
    public override string ToString() => $"{File}:{Line}";
}

/// <summary>
/// One scenario command that brings an ally onto the battlefield, together
/// with the places it was found.
/// </summary>
public sealed record MarathonJoin(
    int Ally,
    MarathonJoinKind Kind,
    bool SadJoin,
    IReadOnlyList<MarathonSource> Sources)
{
    /// <summary>
    /// <c>AL_AI_CONTROL</c> with 0 only returns the ally to its own AI; the
    /// other joins actually put it on the battlefield.
    /// </summary>
    public bool JoinsForce => Kind != MarathonJoinKind.AiControlOff;
}

/// <summary>
/// One flag that a scenario sets or clears directly, with a note on what it
/// is for.
/// </summary>
public sealed record MarathonBattleFlag(
    int Flag,
    bool Set,
    MarathonSource Source,
    string What);

/// <summary>
/// Everything a marathon battle scenario does, together with where each piece
/// came from.
/// </summary>
public sealed record MarathonBattle(
    int Battle,
    bool Optional,
    string Unlock,
    MarathonSource Source,
    IReadOnlyList<MarathonJoin> Joins,
    IReadOnlyList<MarathonBattleFlag> Flags)
{
    /// <summary>
    /// Each battle owns one flag in each of three blocks spaced 50 apart, so battle 7 uses 407 to
    /// unlock, 457 for its intro cutscene and 507 once completed. Battle numbers must stay below
    /// 50, or one battle's flag lands on another battle's flag in the next block.
    /// </summary>
    public int UnlockFlag => 400 + Battle;
    public int IntroCutsceneFlag => 450 + Battle;
    public int CompletedFlag => 500 + Battle;
}

/// <summary>
/// A marathon shop: the battles it is available for and where it is placed.
/// </summary>
public sealed record MarathonShop(
    int Shop,
    string Name,
    int FirstBattle,
    int? LastBattle,
    IReadOnlyList<MarathonSource> Sources)
{
    /// <summary>
    /// Weapon and item shops are the only kinds recognised.
    /// </summary>
    public MarathonShopKind Kind => Name switch
    {
        _ when Name.StartsWith("SHOP_WEAPON_", StringComparison.Ordinal) => MarathonShopKind.Weapon,
        _ when Name.StartsWith("SHOP_ITEM_", StringComparison.Ordinal) => MarathonShopKind.Items,
        _ => throw new NotSupportedException($"shop {Shop} ({Name}) is neither a SHOP_WEAPON_ nor a SHOP_ITEM_ shop"),
    };
}

/// <summary>
/// A marathon edit site that is left out, with the place it was found and the
/// reason for leaving it out.
/// </summary>
public sealed record MarathonExclusion(
    MarathonSiteKind Kind,
    int Operand,
    MarathonSource Source,
    string Reason);
