using System.Reflection;
using Godot;
using SF2.Runner;

namespace SF2.Tests.Host;

/// <summary>The runner's set-up that the host's input needs: project.godot's input map, filled once.</summary>
static class StandIn
{
    static readonly object Gate = new();
    static bool _filled;

    /// <summary>The host project folder the runner was built from.</summary>
    public static string HostProject => typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(attribute => attribute.Key == "HostProject").Value!;

    /// <summary>A fresh scene tree over an input map read from the host's project.godot.</summary>
    public static SceneTree Tree()
    {
        lock (Gate)
        {
            if (!_filled) ProjectFile.Read(Path.Combine(HostProject, "project.godot")).FillInputMap();
            _filled = true;
        }
        return new SceneTree();
    }

    /// <summary>A new empty folder under the system's temporary folder.</summary>
    public static string Folder() => Directory.CreateTempSubdirectory("sf2-host-tests-").FullName;
}

/// <summary>The tests that share the stand-in's static input, options and tree run one at a time.</summary>
[CollectionDefinition(nameof(StandIn), DisableParallelization = true)]
public class StandInCollection
{
}
