namespace SF2.Core.Data.Maps;

/// <summary>
/// A map's data flag; set, it swaps the map bank's current index - the whole map (layout,
/// entities, interactives) - to <paramref name="ReplacementMap"/>.
/// </summary>
/// <param name="Map">Map ID.</param>
/// <param name="Flag">The map's data flag.</param>
/// <param name="ReplacementMap">Map loaded when the flag is set.</param>
public sealed record FlagSwitchedMap(int Map, int Flag, int ReplacementMap);
