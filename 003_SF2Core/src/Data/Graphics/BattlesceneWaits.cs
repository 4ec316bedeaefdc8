using System.Collections.Immutable;
using SF2.Core.Data.Graphics;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Decides which buttons end a battle scene wait.
/// </summary>
public static class BattlesceneWaits
{
    /// <summary>
    /// An any-button wait is cut by any button; every other wait needs the action button.
    /// </summary>
    public static bool Cut(SceneWait wait, bool anyButton, bool actionButton) =>
        wait == SceneWait.AnyButton ? anyButton : actionButton;
}
