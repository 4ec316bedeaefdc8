namespace SF2.Core.Game;

/// <summary>
/// A command of the marathon camp: open one of its services, fight the next
/// battle, or skip it.
/// </summary>
public abstract record CampCommand;

/// <summary>Open the caravan.</summary>
public sealed record OpenCaravan : CampCommand;

/// <summary>Open the church.</summary>
public sealed record OpenChurch : CampCommand;

/// <summary>
/// Open one of the ROM's shops.  What a shop sells is the shop's, not the
/// schedule's.
/// </summary>
/// <param name="Shop">An index into <see cref="SF2.Core.Data.Services.ServiceTables.Shops"/>.</param>
public sealed record OpenShop(int Shop) : CampCommand;

/// <summary>Leave for the battle.</summary>
public sealed record FightBattle : CampCommand;

/// <summary>
/// Pass the battle.  Offered only while the next battle is optional.
/// </summary>
public sealed record SkipBattle : CampCommand;
