using System.Collections.Immutable;

namespace SF2.Core.Data.MapSetups;

/// <summary>
/// A map's base <see cref="MapSetup"/> together with any flag-switched variants (the
/// per-map <c>_DataFlagYesMapScreenLayoutOverrideTable</c> /
/// <c>_MapScreenLayoutDataTablePointerMapIndexOffset_7</c> layout).
/// </summary>
/// <param name="Map">Map ID.</param>
/// <param name="Default">The map's base setup.</param>
/// <param name="Variants">Flag-switched variants (empty for maps without them).</param>
public sealed record MapSetupGroup(int Map, MapSetup Default, ImmutableArray<FlaggedMapSetup> Variants);
