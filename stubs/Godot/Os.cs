// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: the platform (OS with the command line, DisplayServer as the engine's
// headless display, JavaScriptBridge as off the web).
namespace Godot;

/// <summary>The operating system and the command line.</summary>
public static class OS
{
    private static string[] _args = System.Array.Empty<string>();
    private static string[] _userArgs = System.Array.Empty<string>();

    static OS() => SetCommandLine(System.Environment.GetCommandLineArgs().Skip(1).ToArray());

    /// <summary>
    /// The runner's hook: the command line the host sees (without the program). Arguments before the
    /// first "--" (or "++") are the engine's (<see cref="GetCmdlineArgs"/>), those after it the user's
    /// (<see cref="GetCmdlineUserArgs"/>). By default, the process's own command line.
    /// </summary>
    public static void SetCommandLine(string[] args)
    {
        int split = System.Array.FindIndex(args, arg => arg is "--" or "++");
        _args = split < 0 ? (string[])args.Clone() : args[..split];
        _userArgs = split < 0 ? System.Array.Empty<string>() : args[(split + 1)..];
    }

    /// <summary>The engine's arguments: those before "--".</summary>
    public static string[] GetCmdlineArgs() => (string[])_args.Clone();

    /// <summary>The user's arguments: those after "--".</summary>
    public static string[] GetCmdlineUserArgs() => (string[])_userArgs.Clone();

    /// <summary>The running program's path.</summary>
    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";

    /// <summary>"Linux", "Windows" or "macOS".</summary>
    public static string GetName() =>
        OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";

    /// <summary>False for the tags that the host asks for: this is neither "web" nor "editor".</summary>
    public static bool HasFeature(string tagName) => false;

    /// <summary>True when the stand-in was built in the Debug configuration.</summary>
    public static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }
}

/// <summary>The display: here the engine's headless one, with no screen and no windows to manage.</summary>
public static class DisplayServer
{
    /// <summary>Window modes.</summary>
    public enum WindowMode : long
    {
        /// <summary>A normal window.</summary>
        Windowed = 0,
        /// <summary>Borderless full screen.</summary>
        Fullscreen = 3,
        /// <summary>Exclusive full screen.</summary>
        ExclusiveFullscreen = 4,
    }

    /// <summary>Display features.</summary>
    public enum Feature : long
    {
        /// <summary>The system's own file chooser.</summary>
        NativeDialogFile = 25,
    }

    /// <summary>Modes of the system file chooser.</summary>
    public enum FileDialogMode : long
    {
        /// <summary>One existing file.</summary>
        OpenFile = 0,
    }

    /// <summary>"headless".</summary>
    public static string GetName() => "headless";

    /// <summary>False: the headless display has no features.</summary>
    public static bool HasFeature(Feature feature) => false;

    /// <summary>False.</summary>
    public static bool IsTouchscreenAvailable() => false;

    /// <summary>-1: no rate to report.</summary>
    public static float ScreenGetRefreshRate() => -1f;

    /// <summary>An empty rectangle: no screen.</summary>
    public static Rect2I ScreenGetUsableRect(int screen = -1) => new();

    /// <summary>0.</summary>
    public static int WindowGetCurrentScreen() => 0;

    /// <summary>Windowed.</summary>
    public static WindowMode WindowGetMode() => WindowMode.Windowed;

    /// <summary>Does nothing headless.</summary>
    public static void WindowSetMode(WindowMode mode)
    {
    }

    /// <summary>Does nothing headless.</summary>
    public static void WindowSetPosition(Vector2I position)
    {
    }

    /// <summary>Does nothing headless.</summary>
    public static void WindowSetSize(Vector2I size)
    {
    }

    /// <summary><see cref="Error.Unavailable"/>: there is no system file chooser.</summary>
    public static Error FileDialogShow(string title, string currentDirectory, string fileName, bool showHidden, FileDialogMode mode, string[] filters, Callable callback) =>
        Error.Unavailable;
}

/// <summary>A JavaScript object of the web page (none off the web).</summary>
public class JavaScriptObject : RefCounted
{
}

/// <summary>The web page's JavaScript, which does not exist off the web: every call gives nothing.</summary>
public static class JavaScriptBridge
{
    /// <summary>An empty Variant.</summary>
    public static Variant Eval(string code, bool useGlobalExecutionContext = false) => default;

    /// <summary>Null.</summary>
    public static JavaScriptObject GetInterface(string @interface) => null!;

    /// <summary>Null.</summary>
    public static JavaScriptObject CreateCallback(Callable callable) => null!;

    /// <summary>False.</summary>
    public static bool IsJsBuffer(JavaScriptObject javascriptObject) => false;

    /// <summary>No bytes.</summary>
    public static byte[] JsBufferToPackedByteArray(JavaScriptObject javascriptBuffer) => System.Array.Empty<byte>();
}
