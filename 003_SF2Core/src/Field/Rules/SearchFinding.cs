namespace SF2.Core.Field.Rules;

/// <summary>What an area search found in the cell in front of the player.</summary>
public enum SearchFinding
{
    /// <summary>Nothing searchable and no area description.</summary>
    Nothing,

    /// <summary>A chest (<see cref="SF2.Core.Data.Graphics.MapCellTrigger.Chest"/>).</summary>
    Chest,

    /// <summary>A vase.</summary>
    Vase,

    /// <summary>A barrel.</summary>
    Barrel,

    /// <summary>A bookshelf.</summary>
    Bookshelf,

    /// <summary>Any other searchable cell.</summary>
    Searchable,

    /// <summary>An entry of the map setup's area descriptions.</summary>
    AreaDescription,
}
