namespace SF2.Core.Data.MapSetups;

/// <summary>Modes of a map setup's area description entry.</summary>
public static class AreaDescriptionMode
{
}
