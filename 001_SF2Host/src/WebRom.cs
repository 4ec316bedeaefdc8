using System;
using Godot;
using SF2.Core;

namespace SF2.Host;

/// <summary>
/// How the web build gets its game: there is no bundled ROM, so the page opens a file box and
/// the player supplies their own. <see cref="Ask"/> calls the page's <c>sf2PickRom</c> (passing
/// it a callback); <c>sf2RomError</c> writes the status line - the line that names the problem
/// plainly instead of leaving the screen blank.
///
/// Everything here is web-only; desktop builds never reach it.
/// </summary>
public static class WebRom
{
    /// <summary>
    /// The callback handed to the page. It has to outlive the dialog - the browser holds a JS
    /// reference to it - so it is kept in a static.
    /// </summary>
    private static JavaScriptObject _callback;

    /// <summary>
    /// Opens the file box. <paramref name="chosen"/> runs with the file's bytes when the player
    /// picks a file that is Shining Force II (USA); <paramref name="rejected"/> runs with a
    /// reason when they pick something else, so the caller can keep the picker up instead of
    /// giving up.
    /// </summary>
    public static void Ask(Action<byte[]> chosen, Action<string> rejected)
    {
        // Kept in the static before the page is called, so the reference the page holds is still
        // alive when the player finally picks a file.
        _callback = JavaScriptBridge.CreateCallback(Callable.From((Godot.Collections.Array arguments) =>
        {
            if (arguments.Count == 0 || arguments[0].AsGodotObject() is not JavaScriptObject data
                || !JavaScriptBridge.IsJsBuffer(data))
            {
                // Reject both writes the page's status line and calls rejected; the picker is not
                // hidden, so the player can try another file.
                Reject(rejected, "The page sent no file.");
                return;
            }
            var bytes = JavaScriptBridge.JsBufferToPackedByteArray(data);
            if (!RomContent.IsSupported(bytes))
            {
                Reject(rejected,
                    $"That file is not Shining Force II (USA): {bytes.Length} bytes, not the supported release.");
                return;
            }
            // The picker is hidden only for a file that passed the check, and before chosen runs.
            Hide();
            chosen(bytes);
        }));
        var window = JavaScriptBridge.GetInterface("window");
        window.Call("sf2PickRom", _callback);
    }

    private static void Reject(Action<string> rejected, string reason)
    {
        var window = JavaScriptBridge.GetInterface("window");
        window.Call("sf2RomError", reason);
        rejected(reason);
    }

    private static void Hide() => JavaScriptBridge.Eval("sf2HideRomPicker()", true);
}
