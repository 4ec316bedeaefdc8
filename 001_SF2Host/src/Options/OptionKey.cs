namespace SF2.Host.Options;

/// <summary>An option of the start menu, in the order of the options table.</summary>
public enum OptionKey
{
    Sprint,
    Pacing,
    Fullscreen,
    WindowScale,
    Volume,
    Effects,
    Touch,
    PauseInBackground,
    PadLayout,
    TesterApples,
    Mode,
}
