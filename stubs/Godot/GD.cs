// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: GD, the engine's print and load functions.
namespace Godot;

/// <summary>Printing and loading resources.</summary>
public static class GD
{
    /// <summary>Prints a line to standard output.</summary>
    public static void Print(string what) => Console.Out.WriteLine(what);

    /// <summary>Prints a line to standard error.</summary>
    public static void PrintErr(string what) => Console.Error.WriteLine(what);

    /// <summary>Reports an error on standard error, as "ERROR: message".</summary>
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

    /// <summary>Reports a warning on standard error, as "WARNING: message".</summary>
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    /// <summary>Loads a resource: a <see cref="Shader"/> from its source file (res:// or user:// allowed;
    /// nothing is compiled here, so the source is not read); null, with an error, for a missing file or
    /// another type.</summary>
    public static T Load<T>(string path) where T : class
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!typeof(T).IsAssignableFrom(typeof(Shader)))
        {
            PushError($"Cannot load resource of type {typeof(T).Name} from '{path}' in the stand-in.");
            return null!;
        }
        if (!File.Exists(file))
        {
            PushError($"Resource file not found: {path} (expected type: {typeof(T).Name})");
            return null!;
        }
        return (T)(object)new Shader();
    }
}
