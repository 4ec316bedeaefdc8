namespace SF2.Core.Data.MapSetups;

/// <summary>
/// Modes of a map setup's area description entry (<see cref="MapSetupAreaDescription.Mode"/>,
/// the entry's third byte).
/// </summary>
public static class AreaDescriptionMode
{
    /// <summary>
    /// Mode 0: the description is read on any inspection of its cell, the action button's as well
    /// as the field menu's SEARCH. An entry in any other mode is read only from the field menu.
    /// </summary>
    public const int InspectOnly = 0;
}
