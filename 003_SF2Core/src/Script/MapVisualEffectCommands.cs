namespace SF2.Core.Script;

/// <summary>
/// No operands; the fixed opcode alone identifies this command.
/// </summary>
public sealed record SlowFadeInFromBlack() : ScriptCommand(Opcode.SlowFadeInFromBlack);

public sealed record SlowFadeOutToBlack() : ScriptCommand(Opcode.SlowFadeOutToBlack);

/// <summary>
/// 8*X
/// </summary>
public sealed record TintMap() : ScriptCommand(Opcode.TintMap);

/// <summary>
/// A. 7 frame loop. Puts the screen almost solid black for 7 frames. C. Has also be used as "PowerDownPalettes", where it would flash for 7 frames, then hide the map with <see cref="ModifyPalettes"/>.
/// </summary>
public sealed record FlickerOnce() : ScriptCommand(Opcode.FlickerOnce);

public sealed record FadeMapOutToWhite() : ScriptCommand(Opcode.FadeMapOutToWhite);

public sealed record FadeMapInFromWhite() : ScriptCommand(Opcode.FadeMapInFromWhite);

/// <summary>
/// Duration is stored unchecked, so zero or negative values pass through.
/// </summary>
public sealed record FlashScreenWhite(int Duration) : ScriptCommand(Opcode.FlashScreenWhite);
