using System.Globalization;
using SF2.Core.Field;
using SF2.Core.Script;

namespace SF2.Host;

/// <summary>
/// The actors a scene entry starts with, captured from a run of the game (--entry-actors FILE):
/// each slot's actscript, wait timer and motion as they stood when the entry began.
/// </summary>
/// <remarks>
/// One actor a line, its numbers separated by spaces (decimal, or hex with a 0x prefix):
/// slot, the actscript's ROM address (0 for none), wait timer, x, y, destination x and y, travel
/// x and y, velocity x and y, speed x and y, acceleration x and y and the motion flags.
/// Empty lines and lines starting with '#' are skipped.
/// </remarks>
public static class EntryActorsFile
{
    private const int Fields = 16;

    /// <summary>
    /// The actors of <paramref name="path"/>, their actscripts found in the field entities'
    /// program (<paramref name="entityLine"/>) or the scene's own (<paramref name="sceneLine"/>);
    /// with a refusal note and no actors when an actscript is in neither.
    /// </summary>
    public static (IReadOnlyDictionary<int, ActorSnapshot>? Actors, string? Note) Read(string path,
        ActscriptProgram entityProgram, ActscriptProgram sceneProgram, Func<uint, int> entityLine, Func<uint, int> sceneLine)
    {
        ArgumentNullException.ThrowIfNull(entityLine);
        ArgumentNullException.ThrowIfNull(sceneLine);
        var actors = new Dictionary<int, ActorSnapshot>();
        int number = 0;
        foreach (string raw in File.ReadLines(path))
        {
            number++;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != Fields)
                throw new ArgumentException($"--entry-actors {path}:{number}: an actor is {Fields} numbers, not {parts.Length}");
            int[] v = parts.Select(p => Number(p, path, number)).ToArray();
            ActPointer? script = null;
            if (v[1] != 0)
            {
                uint address = (uint)v[1];
                // The entities' program is looked in first, then the scene's.
                if (entityLine(address) is var entity and >= 0)
                    script = new ActPointer(entityProgram, entity);
                else if (sceneLine(address) is var scene and >= 0)
                    script = new ActPointer(sceneProgram, scene);
                else
                    return (null, $"--entry-actors {Path.GetFileName(path)}: slot {v[0]}'s actscript at 0x{address:X} is in neither the field entities' actscripts nor the scene's");
            }
            actors[v[0]] = new ActorSnapshot(script, v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11], v[12], v[13], v[14], v[15]);
        }
        return (actors, null);
    }

    private static int Number(string text, string path, int line)
    {
        bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (hex ? int.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value)
                : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return value;
        throw new ArgumentException($"--entry-actors {path}:{line}: '{text}' is not a number");
    }
}
