namespace SF2.Core.Field.Rules;

/// <summary>Who started an area search.</summary>
public enum SearchSource
{
    PlayerAction,
    FieldMenu,
}
