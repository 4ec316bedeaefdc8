namespace SF2.Core.Field.Rules;

/// <summary>What an area search found.</summary>
public enum SearchFinding
{
    Nothing,
    Chest,
    Vase,
    Barrel,
    Bookshelf,
    Searchable,
    AreaDescription,
}
