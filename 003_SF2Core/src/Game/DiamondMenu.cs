namespace SF2.Core.Game;

/// <summary>A four-way diamond menu.</summary>
public enum DiamondMenu
{
    Field,
    Item,
    Church,
    Shop,
    Caravan,
    Depot,
}
