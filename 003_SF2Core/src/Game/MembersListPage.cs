namespace SF2.Core.Game;

/// <summary>The page that the members list opens on.</summary>
public enum MembersListPage
{
    Main,
    Members,
    Item,
    Magic,
    Caravan,
}
