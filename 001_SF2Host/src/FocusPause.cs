using Godot;

namespace SF2.Host;

/// <summary>
/// Pauses the scene tree and mutes the master bus when the application loses
/// focus or is paused, and releases both when it returns.
/// </summary>
public sealed partial class FocusPause : Node
{
    public bool Active { get; set; } = true;

    private bool _armed;
    private bool _paused;

    /// <summary>
    /// Always keeps this node running after it pauses the tree, so it can still unpause.
    /// </summary>
    public override void _Ready() => ProcessMode = ProcessModeEnum.Always;

    public override void _Notification(int what)
    {
        switch ((long)what)
        {
            case NotificationApplicationPaused:
            case NotificationApplicationFocusOut:
                // When Active is false, focus loss does not pause, but a return still releases any
                // pause.
                if (_armed && Active) SetPaused(true);
                break;
            case NotificationApplicationResumed:
            case NotificationApplicationFocusIn:
                // Pausing is armed only once the application has been active,
                // so a focus-out before that does not pause; a return always
                // releases it.
                _armed = true;
                SetPaused(false);
                break;
        }
    }

    private void SetPaused(bool paused)
    {
        // Focus-out and application-paused can both arrive, and the second one does not mute or
        // log again.
        if (paused == _paused) return;
        _paused = paused;
        GetTree().Paused = paused;
        // Bus 0 is Godot's master bus.
        AudioServer.SetBusMute(0, paused);
        GD.Print(paused
            ? "SF2 host: paused in the background"
            : "SF2 host: resumed");
    }
}
