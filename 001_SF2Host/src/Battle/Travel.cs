using System.Collections;

namespace SF2.Host.Battle;

/// <summary>A travel: the stops a sprite passes, in the order it passes them.</summary>
public sealed class Travel<T> : IReadOnlyList<T>
{
    readonly T[] _stops;

    /// <summary>A travel along <paramref name="stops"/>.</summary>
    public Travel(IEnumerable<T> stops) => _stops = stops.ToArray();

    /// <summary>The stop at <paramref name="index"/>.</summary>
    public T this[int index] => _stops[index];

    /// <summary>How many stops there are.</summary>
    public int Count => _stops.Length;

    /// <summary>The stops in order.</summary>
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_stops).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
