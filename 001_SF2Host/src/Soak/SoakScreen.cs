namespace SF2.Host.Soak;

/// <summary>The screen that a soak run is on.</summary>
public enum SoakScreen
{
    Other,
    Logo,
    Intro,
    StartMenu,
    Title,
    Witch,
    Camp,
    Field,
    Battle,
    Story,
    Service,
}
