/*
 * Represents a script as numbered segments of lines, where each line pairs one command with the
 * labels attached to it.
 */
#nullable enable

using System.Collections.Generic;

namespace SF2.Core.Script;

public sealed record ScriptLine(IReadOnlyList<ScriptLabel> Labels, ScriptCommand Command);

public sealed class ScriptSegment
{
    public ScriptSegment(int id, System.Collections.Generic.IReadOnlyList<ScriptLine> lines)
    {
        Id = id;
        Lines = lines;
    }

    public int Id { get; }

    public System.Collections.Generic.IReadOnlyList<ScriptLine> Lines { get; }
}
