using System.IO;
using Godot;
using SF2.Core.Game;
using SF2.Host.Marathon;
using SF2.Host.Options;

namespace SF2.Host;

/// <summary>
/// The story file — the host's save of a run's game session.
/// </summary>
public static class StoryHost
{
    /// <summary>The seed world saves start from.</summary>
    public const ushort StartSeed = 0x1234;

    /// <summary>The story save in the platform's user data directory.</summary>
    public static string DefaultSavePath => ProjectSettings.GlobalizePath("user://story-save.json");

    public static void Write(string path, GameSession session)
    {
        // A bare name such as "save.json" has an empty directory name, and CreateDirectory throws
        // on that. Resolving it to a full path first gives a real folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, TesterApples.Stamp(SaveGame.Serialize(session.Save(session.SaveSlot, false)), HostOptions.State.TesterApples));
        MarathonHost.FlushUserFiles();
    }
}
