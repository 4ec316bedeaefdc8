using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;

namespace SF2.Host;

/// <summary>
/// Where the game's ROM is kept between runs.
/// </summary>
public sealed class RomLocator
{
    /// <summary>
    /// One megabyte.  A file that stops short of this is not the image, and it is not listed.
    /// </summary>
    private const long MinimumRomSize = 0x10_0000;

    private const string ConfigName = "rom.cfg";

    private static readonly string[] Extensions = [".gen", ".md", ".bin"];

    /// <summary>
    /// A file's size, following the link where there is one.
    /// </summary>
    private static long SizeOf(string path)
    {
        try
        {
            var file = new FileInfo(path);

            // A link whose target cannot be read has no size, so it cannot be offered.
            return (file.ResolveLinkTarget(returnFinalTarget: true) is FileInfo target ? target : file).Length;
        }
        catch (IOException)
        {
            // A missing or broken target throws FileNotFoundException, which is an IOException.
            // Zero is below MinimumRomSize, so such a file is left out and the listing goes on.
            return 0;
        }
    }

    private readonly string _configPath;
    private readonly string _searchDir;

    public RomLocator(IReadOnlyDictionary<string, string> args)
    {
        _configPath = args.TryGetValue("user-data-dir", out string? userData)
            ? Path.Combine(userData, ConfigName)
            : "user://rom.cfg"; // default user:// is OS userdata/<project>
        _searchDir = args.TryGetValue("rom-search-dir", out string? dir) ? dir : DefaultSearchDir();
    }

    /// <summary>The ROM this machine last chose, if it chose one.</summary>
    public string? Remembered()
    {
        var config = new ConfigFile();

        if (config.Load(_configPath) != Error.Ok) return null;

        string path = config.GetValue("rom", "path", "").AsString();

        // A stored empty path counts as nothing remembered, the same as a missing or unreadable
        // config file.
        return path.Length > 0 ? path : null;
    }

    /// <summary>
    /// Every ROM-shaped file next to the program — one level, no recursion.
    /// </summary>
    public IReadOnlyList<string> FilesNextToProgram()
    {
        if (!Directory.Exists(_searchDir)) return Array.Empty<string>();

        var found = new List<string>();

        found.AddRange(Directory.EnumerateFiles(_searchDir)
            .Where(file => Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            .Where(file => SizeOf(file) >= MinimumRomSize)
            .Order(StringComparer.Ordinal));

        return found;
    }

    /// <summary>Remembers what was chosen, so the next launch can go straight to it.</summary>
    public void Remember(string path)
    {
        if (Path.IsPathRooted(_configPath))
        {
            string? directory = Path.GetDirectoryName(_configPath);

            if (!string.IsNullOrEmpty(directory)) DirAccess.MakeDirRecursiveAbsolute(directory);
        }

        var config = new ConfigFile();

        config.SetValue("rom", "path", path);
        config.Save(_configPath);
    }

    /// <summary>Next to the program in a release, and one level above the project in the editor.</summary>
    private static string DefaultSearchDir()
    {
        if (OS.HasFeature("editor"))
        {
            // The trailing slash is trimmed so the parent of the project is returned. For example,
            // "/work/proj/" becomes "/work/proj", then "/work".
            return Path.GetDirectoryName(ProjectSettings.GlobalizePath("res://").TrimEnd('/')) ?? ".";
        }

        return Path.GetDirectoryName(OS.GetExecutablePath()) ?? ".";
    }
}
