// The engine's part of the stand-in build: the program that runs the host's own sources on the Godot
// stand-in (stubs/Godot) the way the engine runs the project, without a screen. It is not the engine.
//
// Usage: SF2.Runner [--path PROJECT_DIR] [ENGINE_ARGS...] [-- USER_ARGS...]
// The project folder is 001_SF2Host (the build's own, unless --path names another). Its project.godot
// gives the input map, the window size and the autoloads; the host reads the command line through OS,
// the user's arguments after "--". The run ends when the host quits, with the host's exit code.
using System.Reflection;
using Godot;

namespace SF2.Runner;

/// <summary>Starts the project on the stand-in and steps its scene tree until the host quits.</summary>
public static class Program
{
    /// <summary>The time of one frame: the engine's default 60 frames a second.</summary>
    private const double FrameTime = 1.0 / 60.0;

    /// <summary>Runs the project; returns the host's exit code, or 1 when the project cannot start.</summary>
    public static int Main(string[] args)
    {
        string folder = ProjectFolder(args);
        string file = Path.Combine(folder, "project.godot");
        if (!File.Exists(file))
        {
            Console.Error.WriteLine($"SF2 runner: no project.godot in {folder}.");
            return 1;
        }
        ProjectFile project = ProjectFile.Read(file);
        ProjectSettings.ResRoot = folder;
        OS.SetCommandLine(args);
        project.FillInputMap();

        var tree = new SceneTree();
        (tree.Root.ContentScaleSize, tree.Root.Size) = project.DisplaySize();
        foreach ((string name, string script) in project.Autoloads)
        {
            // The engine makes an autoload from its script; here the class named after the script file.
            string className = Path.GetFileNameWithoutExtension(script);
            Type? type = typeof(Program).Assembly.GetTypes()
                .FirstOrDefault(type => type.Name == className && typeof(Node).IsAssignableFrom(type) && !type.IsAbstract);
            if (type is null)
            {
                Console.Error.WriteLine($"SF2 runner: the autoload {name} ({script}) needs the class {className}, which is not in this build.");
                tree.Finish();
                return 1;
            }
            var node = (Node)Activator.CreateInstance(type)!;
            node.Name = name;
            tree.Root.AddChild(node);
        }

        while (!tree.RunFrame(FrameTime))
        {
        }
        tree.Finish();
        return tree.ExitCode;
    }

    /// <summary>The folder after --path, else the host project this program was built from.</summary>
    private static string ProjectFolder(string[] args)
    {
        int at = Array.IndexOf(args, "--path");
        if (at >= 0 && at + 1 < args.Length && Array.IndexOf(args, "--") is var split && (split < 0 || at < split))
            return Path.GetFullPath(args[at + 1]);
        return typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(attribute => attribute.Key == "HostProject").Value!;
    }
}
