using System;

namespace SF2.Host.Audio;

// ymfm's YM2612 in the native libsf2ymfm library, behind an opaque handle and called through
// function pointers.
public sealed partial class Ym2612 : IDisposable
{
    public static string FileName => OperatingSystem.IsWindows() ? "sf2ymfm.dll" : "libsf2ymfm.so";

    private const string LibraryName = "libsf2ymfm";

    private IntPtr _lib;
    private unsafe void* _chip;
    private unsafe delegate* unmanaged[Cdecl]<void*> _create;
    private unsafe delegate* unmanaged[Cdecl]<void*, void> _destroy;
    private unsafe delegate* unmanaged[Cdecl]<void*, uint> _sampleRate;
    private unsafe delegate* unmanaged[Cdecl]<void*, uint, uint, void> _write;
    private unsafe delegate* unmanaged[Cdecl]<void*, uint, uint> _read;
    private unsafe delegate* unmanaged[Cdecl]<void*, short*, void> _generate;

    private static string LocateLibrary()
    {
        // On Android the loader finds a bundled .so by its name — never absolute there.
        if (OperatingSystem.IsAndroid()) return LibraryName + ".so";

        string name = OperatingSystem.IsWindows() ? "sf2ymfm.dll" : OperatingSystem.IsMacOS() ? "libsf2ymfm.dylib" : "libsf2ymfm.so";
        string? explicitPath = System.Environment.GetEnvironmentVariable("SF2_YM2612_LIB");
        // A set but nonexistent path throws instead of falling back to the search below.
        if (!string.IsNullOrEmpty(explicitPath))
        {
            if (System.IO.File.Exists(explicitPath)) return explicitPath;
            throw new System.IO.FileNotFoundException("SF2_YM2612_LIB names no file: " + explicitPath, explicitPath);
        }

        // Exported games carry it next to the executable or one level up; otherwise the build tree
        // is searched by walking up from the base directory.
        var dir = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory);
        System.IO.DirectoryInfo? start = dir;
        // The base directory is checked first, then its parent.
        foreach (var candidate in new[] { start, start?.Parent })
        {
            if (candidate is null) continue;
            string path = System.IO.Path.Combine(candidate.FullName, name);
            if (System.IO.File.Exists(path)) return path;
        }

        var walk = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory);
        while (walk is not null)
        {
            // At each ancestor up to the root this tries <dir>/third_party/ymfm/build/<name>.
            var tried = new[] { walk.FullName, "third_party", "ymfm", "build", name };
            string? path = System.IO.Path.Combine(tried);
            if (System.IO.File.Exists(path)) return path;
            walk = walk.Parent;
        }
        // Reached only when the override is unset and every candidate path is missing.
        throw new System.IO.FileNotFoundException(
            "The native YM2612 library (" + name + ") was not found. Build it with third_party/ymfm/build.sh (or set SF2_YM2612_LIB).");
    }
}
