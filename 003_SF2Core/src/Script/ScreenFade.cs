namespace SF2.Core.Script;

/// <summary>A fade of the screen that a script asks for.</summary>
public enum ScreenFade
{
    InFromBlack,
    OutToBlack,
    SlowInFromBlack,
    SlowOutToBlack,
    Tint,
    FlickerOnce,
    MapOutToWhite,
    MapInFromWhite,
    HalfInFromBlack,
    HalfOutToBlack,
    InFromWhite,
    OutToWhite,
}
