/*
 * Declares one-operand battle event commands for visual state and sound, each binding a single
 * integer to its fixed BattleEventCommandCode.
 */
namespace SF2.Core.Script;

/// <summary>
/// None of these records range-checks its integer, so any int value is stored exactly as given.
/// </summary>
public sealed record ActSetOrientation(int Value) : ActCommand(BattleEventCommandCode.SetOrientation);

public sealed record ActSetTransparency(int Value) : ActCommand(BattleEventCommandCode.SetTransparency);

public sealed record ActSetGhost(int Value) : ActCommand(BattleEventCommandCode.SetGhost);

public sealed record ActSetAnimationSpeedX2(int Value) : ActCommand(BattleEventCommandCode.SetAnimationSpeedX2);

public sealed record ActSetResizable(int Value) : ActCommand(BattleEventCommandCode.SetResizable);

public sealed record ActSetImmersed(int Value) : ActCommand(BattleEventCommandCode.SetImmersed);

public sealed record ActSetFlagA4(int Value) : ActCommand(BattleEventCommandCode.SetFlagA4);

public sealed record ActSetFacing(int Value) : ActCommand(BattleEventCommandCode.SetFacing);

/// <summary>
/// The operand is named Sound here, unlike the Value operand of the setters above.
/// </summary>
public sealed record ActPlaySound(int Sound) : ActCommand(BattleEventCommandCode.PlaySound);
