// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: the Godot.NativeInterop namespace, which the host imports
// (Main.Launch.cs) but takes nothing from.
namespace Godot.NativeInterop;

/// <summary>Keeps the namespace present; the stand-in has no native interop.</summary>
internal static class NativeInteropPlaceholder
{
}
