namespace SF2.Host.Options;

/// <summary>
/// The registry's options as named, enumerated definitions - consumed by
/// the screen, the host's file layer and the launch flags.
/// </summary>
public sealed record OptionDef(
    OptionKey Key, string Name, string Label,
    string[] Choices, string[] Tokens, int Default,
    string[] Description)
{
    /// <summary>Volume alone stops at its ends.</summary>
    public bool Clamps => Key == OptionKey.Volume;
}

/// <summary>
/// The device the options screen runs on.
/// </summary>
public readonly record struct OptionsPlatform(
    bool Desktop,
    bool Web,
    bool Android,
    bool HasTouchscreen,
    int MaxScale = 4)
{
    /// <summary>No host listing: the desktop shape, which the standalone
    /// entry runs on.</summary>
    public static OptionsPlatform Plain => new(
        Desktop: true, Web: false, Android: false, HasTouchscreen: false);
}
