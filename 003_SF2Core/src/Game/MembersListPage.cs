namespace SF2.Core.Game;

/// <summary>The page that the members list opens on.</summary>
public enum MembersListPage
{
    /// <summary>The list's main page, for picking a force member.</summary>
    Main,

    /// <summary>The members' page of the field menu's MEMBER and of an item's target.</summary>
    Members,

    /// <summary>The members' items.</summary>
    Items,

    /// <summary>The members' spells.</summary>
    Magic,

    /// <summary>The caravan's party.</summary>
    Caravan,

    /// <summary>The members' stats: a pick answers the member alone, with no item slot.</summary>
    Stats,
}
