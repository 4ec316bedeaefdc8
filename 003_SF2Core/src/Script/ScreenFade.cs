namespace SF2.Core.Script;

/// <summary>A fade of the screen that a script asks for.</summary>
public enum ScreenFade
{
    /// <summary>Fades in from black (command 39).</summary>
    InFromBlack,

    /// <summary>Fades out to black (command 3A, and before command 37's map load).</summary>
    OutToBlack,

    /// <summary>Fades in from black slowly (command 3B).</summary>
    SlowInFromBlack,

    /// <summary>Fades out to black slowly (command 3C).</summary>
    SlowOutToBlack,

    /// <summary>Tints the map (command 3D).</summary>
    Tint,

    /// <summary>Flickers the map once (command 3E).</summary>
    FlickerOnce,

    /// <summary>Fades the map out to white (command 3F).</summary>
    MapOutToWhite,

    /// <summary>Fades the map in from white (command 40).</summary>
    MapInFromWhite,

    /// <summary>Fades in from half black (command 4A).</summary>
    HalfInFromBlack,

    /// <summary>Fades out to half black (command 4B).</summary>
    HalfOutToBlack,

    /// <summary>Fades in from white (the native routine <see cref="NativeRoutine.FadeInFromWhite"/>).</summary>
    InFromWhite,

    /// <summary>Fades out to white (the native routine <see cref="NativeRoutine.FadeOutToWhite"/>).</summary>
    OutToWhite,
}
