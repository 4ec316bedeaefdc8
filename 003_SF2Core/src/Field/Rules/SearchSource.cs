namespace SF2.Core.Field.Rules;

/// <summary>Who started an area search.</summary>
public enum SearchSource
{
    /// <summary>The action button pressed on the field.</summary>
    PlayerAction,

    /// <summary>The field menu's SEARCH.</summary>
    FieldMenu,
}
