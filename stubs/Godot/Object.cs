// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: the object model (GodotObject, RefCounted, Resource, Error) and the
// deferred-call queue.
using System.Reflection;

namespace Godot;

/// <summary>The base of every engine object: metadata, calls by name, deferred calls, validity.</summary>
public class GodotObject : IDisposable
{
    private Dictionary<StringName, Variant>? _meta;

    /// <summary>Set once the object is freed or disposed; <see cref="IsInstanceValid"/> is then false.</summary>
    internal bool Freed { get; set; }

    /// <summary>Set by <see cref="Node.QueueFree"/> until the end-of-frame deletion.</summary>
    internal bool QueuedForDeletion { get; set; }

    /// <summary>True for an object that is not null and not yet freed.</summary>
    public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance.Freed;

    /// <summary>Releases the object: it is no longer a valid instance.</summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Marks the object freed.</summary>
    protected virtual void Dispose(bool disposing) => Freed = true;

    /// <summary>Receives the notifications sent to this object; the stand-in sends none.</summary>
    public virtual void _Notification(int what)
    {
    }

    /// <summary>Stores a metadata value under <paramref name="name"/>.</summary>
    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;

    /// <summary>True when metadata is stored under <paramref name="name"/>.</summary>
    public bool HasMeta(StringName name) => _meta?.ContainsKey(name) == true;

    /// <summary>True from <see cref="Node.QueueFree"/> until the object is deleted at the end of the frame.</summary>
    public bool IsQueuedForDeletion() => QueuedForDeletion;

    /// <summary>Calls the method named <paramref name="method"/> (the engine's snake_case name or the C#
    /// name) on this object now.</summary>
    public Variant Call(StringName method, params Variant[] args) => Invoke(this, method.ToString(), args);

    /// <summary>Calls the method named <paramref name="method"/> at the next flush of the deferred
    /// calls (the idle time of the current frame), if the object is still valid then.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        string name = method.ToString();
        MessageQueue.Push(() =>
        {
            if (IsInstanceValid(this)) Invoke(this, name, args);
        });
        return default;
    }

    /// <summary>Finds a method by name on <paramref name="target"/> (public or not; "add_child" also
    /// matches AddChild) that takes the given arguments, filling optional parameters with their
    /// defaults, and calls it.</summary>
    private static Variant Invoke(object target, string name, Variant[] args)
    {
        string pascal = string.Concat(name.Split('_').Select(part => part.Length == 0 ? "" : char.ToUpperInvariant(part[0]) + part[1..]));
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type? type = target.GetType(); type is not null; type = type.BaseType)
            foreach (MethodInfo candidate in type.GetMethods(flags))
            {
                if (candidate.Name != name && candidate.Name != pascal) continue;
                ParameterInfo[] parameters = candidate.GetParameters();
                if (args.Length > parameters.Length || parameters.Skip(args.Length).Any(p => !p.IsOptional)) continue;
                object?[] values = parameters.Select((p, i) => i < args.Length ? args[i].ToObject(p.ParameterType) : p.DefaultValue).ToArray();
                return Variant.From(candidate.Invoke(target, values));
            }
        throw new MissingMethodException(target.GetType().Name, name);
    }
}

/// <summary>An object kept alive by references.</summary>
public class RefCounted : GodotObject
{
}

/// <summary>A loadable data object.</summary>
public class Resource : RefCounted
{
}

/// <summary>Engine error codes (only those this stand-in returns).</summary>
public enum Error : long
{
    /// <summary>No error.</summary>
    Ok = 0,
    /// <summary>Not available here.</summary>
    Unavailable = 2,
    /// <summary>The file does not exist.</summary>
    FileNotFound = 7,
    /// <summary>The file cannot be opened.</summary>
    FileCantOpen = 12,
    /// <summary>The file cannot be written.</summary>
    FileCantWrite = 13,
    /// <summary>Cannot open.</summary>
    CantOpen = 19,
    /// <summary>The text could not be parsed.</summary>
    ParseError = 43,
}

/// <summary>
/// The queue of deferred calls (CallDeferred, Callable.CallDeferred, QueueRedraw): one queue for the
/// process, flushed by <see cref="SceneTree.RunFrame"/> after the physics and process steps. Calls
/// queued while flushing run in the same flush.
/// </summary>
internal static class MessageQueue
{
    private static readonly Queue<Action> Calls = new();

    /// <summary>Queues a call.</summary>
    public static void Push(Action call)
    {
        lock (Calls) Calls.Enqueue(call);
    }

    /// <summary>Runs every queued call, including those queued meanwhile.</summary>
    public static void Flush()
    {
        while (true)
        {
            Action call;
            lock (Calls)
            {
                if (Calls.Count == 0) return;
                call = Calls.Dequeue();
            }
            call();
        }
    }
}
