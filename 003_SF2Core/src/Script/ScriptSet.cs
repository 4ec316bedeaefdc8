namespace SF2.Core.Script;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// All of one battle's script files, read as a whole program
/// (<c>docs/field-commands.md</c>, "An entry is a label").
///
/// Each script label is a position in the script segments, not a file: a segment and a line
/// within it. An entry is a label and nothing else.
///
/// The targets a block refers to by label rather than by flow are the actscripts, wandering
/// paths, and entity lists. The one the interpreter branches to is the script label, and it
/// resolves straight into the segment.
/// </summary>
public sealed class ScriptSet
{
    /// <summary>
    /// Filled once in the constructor and never changed afterwards; each label maps to exactly one
    /// (segment, line).
    /// </summary>
    private readonly Dictionary<ScriptLabel, (int Segment, int Line)> _positions = new();
    private readonly Dictionary<EntityListLabel, EntityList> _entityLists = new();

    public ScriptSet(
        IReadOnlyList<ScriptSegment> segments,
        IReadOnlyList<EntityList> entityLists,
        IReadOnlyDictionary<string, ScriptLabel> entries)
    {
        Segments = segments;
        EntityLists = entityLists;
        Entries = entries;
        // One line may carry several labels, and each gets that line's position. A label seen a
        // second time anywhere in the set, even in another segment, throws instead of letting the
        // later position win.
        for (var s = 0; s < segments.Count; s++)
        {
            for (var l = 0; l < segments[s].Lines.Count; l++)
            {
                foreach (var name in segments[s].Lines[l].Labels)
                {
                    if (!_positions.TryAdd(name, (s, l)))
                    {
                        throw new ArgumentException($"label {name.Id} is defined twice");
                    }
                }
            }
        }

        foreach (var list in entityLists)
        {
            // Add throws on a repeated entity list label, the same rule as for script labels.
            _entityLists.Add(list.Label, list);
        }
    }

    /// <summary>The script segments, in file order.</summary>
    public IReadOnlyList<ScriptSegment> Segments { get; }

    /// <summary>The entity lists, in file order.</summary>
    public IReadOnlyList<EntityList> EntityLists { get; }

    /// <summary>Everything the battle may be asked to run, keyed by the key the caller uses.</summary>
    public IReadOnlyDictionary<string, ScriptLabel> Entries { get; }

    /// <summary>One label's position: the segment and the line within it.</summary>
    public (int Segment, int Line) Position(ScriptLabel label)
    {
        if (!_positions.TryGetValue(label, out var position))
        {
            throw new KeyNotFoundException($"script label {label.Id} is not in the set");
        }

        return position;
    }

    /// <summary>Whether the label has a line in the set.</summary>
    public bool Contains(ScriptLabel label) => _positions.ContainsKey(label);

    /// <summary>One entity list's cells.</summary>
    public EntityList EntityList(EntityListLabel label)
    {
        if (!_entityLists.TryGetValue(label, out var result))
        {
            throw new KeyNotFoundException($"entity list {label.Id} is not in the set");
        }

        return result;
    }

    /// <summary>
    /// The lines the entry can reach, in (segment, line) order. Guarded by the set of lines
    /// already seen because the switch's cases link <c>back</c> into one another within a
    /// segment, so the straight-line reading never ends.
    /// </summary>
    public IReadOnlyList<(int Segment, int Line)> Reachable(ScriptLabel entry)
    {
        var seen = new HashSet<(int Segment, int Line)>();
        var pending = new Stack<(int Segment, int Line)>();
        // Position throws KeyNotFoundException for an entry or branch target with no line, so an
        // unknown label fails the walk instead of being skipped.
        pending.Push(Position(entry));
        while (pending.Count > 0)
        {
            var (segment, line) = pending.Pop();
            // The seen set is what ends the walk when lines link back into each other; without it
            // the same positions would be pushed forever.
            if (!seen.Add((segment, line)))
            {
                continue;
            }

            var command = Segments[segment].Lines[line].Command;
            if (command.Target is { } target)
            {
                pending.Push(Position(target));
            }

            // A line that does not end the flow goes on to the next line of its segment.
            if (!command.EndsFlow)
            {
                // A line that keeps going but sits at its segment's last index has no next line,
                // so this throws instead of indexing past the list.
                if (line + 1 >= Segments[segment].Lines.Count)
                {
                    throw new InvalidDataException(
                        $"segment {segment} falls off its end after line {line} ({command})");
                }

                pending.Push((segment, line + 1));
            }
        }

        // The stack pops in last-in order, so visits follow the branches. Sorting restores
        // (segment, line) order. Each position appears once because it comes from the set.
        return seen.OrderBy(p => p.Segment).ThenBy(p => p.Line).ToList();
    }
}
