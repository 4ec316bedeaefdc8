namespace SF2.Core.Script;

/// <summary>Opcodes of map script commands, as ints for the command records' bases.</summary>
public static class Opcode
{
    /// <summary>Command 3B: <see cref="Script.SlowFadeInFromBlack"/>.</summary>
    public const int SlowFadeInFromBlack = 0x3B;

    /// <summary>Command 3C: <see cref="Script.SlowFadeOutToBlack"/>.</summary>
    public const int SlowFadeOutToBlack = 0x3C;

    /// <summary>Command 3D: <see cref="Script.TintMap"/>.</summary>
    public const int TintMap = 0x3D;

    /// <summary>Command 3E: <see cref="Script.FlickerOnce"/>.</summary>
    public const int FlickerOnce = 0x3E;

    /// <summary>Command 3F: <see cref="Script.FadeMapOutToWhite"/>.</summary>
    public const int FadeMapOutToWhite = 0x3F;

    /// <summary>Command 40: <see cref="Script.FadeMapInFromWhite"/>.</summary>
    public const int FadeMapInFromWhite = 0x40;

    /// <summary>Command 41: <see cref="Script.FlashScreenWhite"/>.</summary>
    public const int FlashScreenWhite = 0x41;

    /// <summary>Command 43: <see cref="Script.RoofEvent"/>.</summary>
    public const int RoofEvent = 0x43;

    /// <summary>Command 45: <see cref="Script.SetCameraSpeed"/>.</summary>
    public const int SetCameraSpeed = 0x45;

    /// <summary>Command 46: <see cref="Script.ReloadMap"/>.</summary>
    public const int ReloadMap = 0x46;

    /// <summary>Command 47: <see cref="Script.StepEvent"/>.</summary>
    public const int StepEvent = 0x47;
}
