// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: Variant, StringName, NodePath and Callable.
using System.Globalization;

namespace Godot;

/// <summary>A value of any engine type: here a boxed .NET value (null, bool, long, double, string,
/// StringName or an engine object).</summary>
public readonly struct Variant
{
    private readonly object? _value;

    private Variant(object? value) => _value = value;

    /// <summary>The boxed value (null for an empty Variant).</summary>
    internal object? Obj => _value;

    /// <summary>Wraps a .NET value, widening whole numbers to long and floats to double as the engine does.</summary>
    internal static Variant From(object? value) => value switch
    {
        null => default,
        Variant variant => variant,
        int or short or sbyte or byte or ushort or uint => new Variant(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
        float f => new Variant((double)f),
        _ => new Variant(value),
    };

    /// <summary>A bool.</summary>
    public static implicit operator Variant(bool from) => new(from);

    /// <summary>An integer.</summary>
    public static implicit operator Variant(long from) => new(from);

    /// <summary>A float, kept as a double.</summary>
    public static implicit operator Variant(float from) => new((double)from);

    /// <summary>A float.</summary>
    public static implicit operator Variant(double from) => new(from);

    /// <summary>A string.</summary>
    public static implicit operator Variant(string from) => new(from);

    /// <summary>A string name.</summary>
    public static implicit operator Variant(StringName from) => new(from);

    /// <summary>An engine object (a node, a texture...).</summary>
    public static implicit operator Variant(GodotObject from) => new(from);

    /// <summary>The value as text: strings as they are, bools as true/false, floats with a decimal
    /// point ("1.0"), null as "&lt;null&gt;".</summary>
    public string AsString() => _value switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => FloatText(d),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _value.ToString() ?? "",
    };

    /// <summary>The value as a double: numbers as they are, bools as 0/1, text parsed (0 when it is no
    /// number).</summary>
    public double AsDouble() => _value switch
    {
        double d => d,
        long l => l,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0,
        _ => 0,
    };

    /// <summary>The engine object held, or null.</summary>
    public GodotObject AsGodotObject() => (_value as GodotObject)!;

    /// <summary>The value converted for a parameter of <paramref name="type"/> (calls by name).</summary>
    internal object? ToObject(Type type)
    {
        if (type == typeof(Variant)) return this;
        if (_value is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(_value)) return _value;
        if (type == typeof(string)) return AsString();
        if (type == typeof(StringName)) return new StringName(AsString());
        return Convert.ChangeType(_value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>A float the way the engine writes it: shortest round-trip text, always with a decimal
    /// point or exponent.</summary>
    internal static string FloatText(double value)
    {
        if (double.IsPositiveInfinity(value)) return "inf";
        if (double.IsNegativeInfinity(value)) return "-inf";
        if (double.IsNaN(value)) return "nan";
        string text = value.ToString("R", CultureInfo.InvariantCulture);
        return text.Contains('.') || text.Contains('E') ? text : text + ".0";
    }
}

/// <summary>An interned name (of an action, a group, a method...); here a string compared by value.</summary>
public sealed class StringName : IEquatable<StringName>
{
    private readonly string _name;

    /// <summary>An empty name.</summary>
    public StringName() => _name = "";

    /// <summary>The name <paramref name="name"/>.</summary>
    public StringName(string name) => _name = name ?? "";

    /// <summary>The name of a string.</summary>
    public static implicit operator StringName(string from) => new(from);

    /// <summary>The name as a string.</summary>
    public static implicit operator string(StringName from) => from._name;

    /// <summary>True when the names are equal.</summary>
    public static bool operator ==(StringName? left, StringName? right) => left?._name == right?._name;

    /// <summary>True when the names differ.</summary>
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);

    /// <inheritdoc/>
    public bool Equals(StringName? other) => other is not null && other._name == _name;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is StringName other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => _name.GetHashCode(StringComparison.Ordinal);

    /// <summary>The name.</summary>
    public override string ToString() => _name;
}

/// <summary>A path to a node in the tree, such as "/root/Main/GameClock".</summary>
public sealed class NodePath
{
    private readonly string _path;

    /// <summary>The path <paramref name="path"/>.</summary>
    public NodePath(string path) => _path = path ?? "";

    /// <summary>The path.</summary>
    public override string ToString() => _path;
}

/// <summary>A method that can be called now or deferred; here a wrapped delegate.</summary>
public readonly struct Callable
{
    private readonly Delegate? _delegate;

    private Callable(Delegate action) => _delegate = action;

    /// <summary>A callable of an action without arguments.</summary>
    public static Callable From(Action action) => new(action);

    /// <summary>A callable of an action of one argument.</summary>
    public static Callable From<T0>(Action<T0> action) => new(action);

    /// <summary>A callable of an action of three arguments.</summary>
    public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);

    /// <summary>Calls the method now with <paramref name="args"/>, each converted to its parameter's type.</summary>
    public Variant Call(params Variant[] args)
    {
        if (_delegate is null) return default;
        var parameters = _delegate.Method.GetParameters();
        object?[] values = parameters.Select((p, i) => i < args.Length ? args[i].ToObject(p.ParameterType) : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
        return Variant.From(_delegate.DynamicInvoke(values));
    }

    /// <summary>Calls the method at the next flush of the deferred calls (idle time of the current frame).</summary>
    public void CallDeferred(params Variant[] args)
    {
        Callable self = this;
        MessageQueue.Push(() => self.Call(args));
    }
}
