// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: Godot.Collections.Array, the untyped engine array.
using System.Collections;

namespace Godot.Collections;

/// <summary>An array of Variants.</summary>
public sealed class Array : IEnumerable<Variant>
{
    private readonly List<Variant> _items = new();

    /// <summary>The number of items.</summary>
    public int Count => _items.Count;

    /// <summary>The item at <paramref name="index"/>.</summary>
    public Variant this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    /// <inheritdoc/>
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
