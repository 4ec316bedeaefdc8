namespace SF2.Core.Field.Events;

/// <summary>
/// One event handler's program, decoded from LDB_MapEvents (PORTING_PLAN.md
/// Phase 10) into labelled lines. A handler is a sequential script interleaved
/// with native field tasks (<see cref="Bytecode.FieldOp"/>); branches and waits
/// reference its labels and the interpreter resolves them
/// (<see cref="Runtime.MapEventInterpreter"/>).
/// </summary>
public sealed class MapEventProgram
{
    /// <summary>
    /// Maps each label to the index of the line it begins on, so stacked labels share one index.
    /// </summary>
    private readonly Dictionary<MapEventLabel, int> _positions = [];

    public MapEventProgram(int id, IReadOnlyList<MapEventLine> lines)
    {
        Id = id;
        Lines = lines;
        for (var i = 0; i < lines.Count; i++)
        {
            // A label that appears twice throws, so each label resolves to exactly one line.
            foreach (var label in lines[i].Labels)
            {
                // Dictionary.Add would name no handler.
                if (!_positions.TryAdd(label, i))
                    throw new ArgumentException($"handler {id}: label {label.Id} is defined twice");
            }
        }
    }

    /// <summary>The event line — and the map's SETEVENT flag index — that runs this program.</summary>
    public int Id { get; }

    public IReadOnlyList<MapEventLine> Lines { get; }

    /// <summary>
    /// A C++-port block (<c>$FF55</c>): PORTING_PLAN.md §21's block escape hatch.
    /// </summary>
    public bool IsNative => Lines.Count == 1 && Lines[0].Instruction is MapEventNativeBody;

    /// <summary>The line a label begins.</summary>
    public int Line(MapEventLabel label)
    {
        // An unknown label throws rather than falling back to any line.
        if (!_positions.TryGetValue(label, out var line))
            throw new KeyNotFoundException($"handler {Id}: no label {label.Id}");
        return line;
    }
}
