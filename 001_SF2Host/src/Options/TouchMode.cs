namespace SF2.Host.Options;

/// <summary>Whether the touch pad shows, in the order of the option's choices.</summary>
public enum TouchMode
{
    Auto,
    On,
    Off,
}
