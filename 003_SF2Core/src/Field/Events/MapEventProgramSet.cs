using SF2.Core.Data.MapSetups;

namespace SF2.Core.Field.Events;

/// <summary>
/// LDB_MapEvents' handler programs (PORTING_PLAN.md Phase 10), decoded once into
/// addressable labelled lines. A <see cref="MapEventProgram"/> is both a map's
/// first-entry setup — the top pass running reset entries 0-3 (C.ExeMapEvents)
/// — and the body of each handler called from a map.
/// </summary>
public sealed class MapEventProgramSet
{
    private readonly Dictionary<int, MapEventProgram> _byId;

    public MapEventProgramSet(IReadOnlyList<MapEventProgram> programs)
    {
        // ToDictionary throws when two programs share an Id, so each handler number has exactly
        // one body.
        _byId = programs.ToDictionary(p => p.Id);
        // Keeps the order given, while lookups by handler go through the dictionary.
        Programs = programs;
    }

    public IReadOnlyList<MapEventProgram> Programs { get; }

    /// <summary>The body a handler-call command dispatches to (EventLayout).</summary>
    public MapEventProgram Program(MapEventHandlerRef handler)
        => _byId.TryGetValue(handler.Id, out var p)
            ? p
            : throw new KeyNotFoundException($"no program for map event handler {handler.Id}");
}
