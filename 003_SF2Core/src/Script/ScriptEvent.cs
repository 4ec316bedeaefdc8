/*
 * Defines the events scripts raise to the UI; the base record leaves CommandOrdinal and EntitySlot
 * out of equality, hashing and printed text.
 */
using System.Text;

namespace SF2.Core.Script;

/// <summary>Script events raised back to the UI layer.</summary>
public abstract record ScriptEvent
{
    public int? CommandOrdinal { get; init; }
    public int? EntitySlot { get; init; }

    /// <summary>
    /// Only the runtime type is compared, so events differing just in CommandOrdinal or EntitySlot
    /// are equal; derived records still compare their own values.
    /// </summary>
    public virtual bool Equals(ScriptEvent? other) => other is not null && EqualityContract == other.EqualityContract;

    public override int GetHashCode() => EqualityContract.GetHashCode();

    /// <summary>
    /// Returning false omits both base properties from ToString output.
    /// </summary>
    protected virtual bool PrintMembers(StringBuilder builder) => false;
}

public sealed record DialogueShown(
    int Line,
    int? Speaker,
    int Portrait,
    IReadOnlyList<int>? Names = null,
    uint? Number = null) : ScriptEvent;

public sealed record DialogueShownOpen(
    int Line,
    int? Speaker,
    int Portrait,
    IReadOnlyList<int>? Names = null,
    uint? Number = null) : ScriptEvent;

public sealed record TextAndPortraitHidden() : ScriptEvent;

public sealed record DialogueHeld() : ScriptEvent;

public sealed record PortraitShown(int Modifier, int Entity) : ScriptEvent;

public sealed record PortraitHidden() : ScriptEvent;
