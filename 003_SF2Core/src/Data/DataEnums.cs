/*
 * Byte-backed enums for the game's data tables; casting a stored byte that matches no member does
 * not fail and yields an unnamed value.
 */
namespace SF2.Core.Data;

/// <summary>
/// RedBaron sits at 255, apart from the contiguous values 0 to 2.
/// </summary>
public enum ClassType : byte
{
    Base = 0,
    Promoted = 1,
    Special = 2,
    RedBaron = 255,
}

/// <summary>
/// Codes run 0 to 16 without gaps, and Skip sits apart at 255.
/// </summary>
public enum EquipEffectCode : byte
{
    None = 0,
    HpRecovery = 1,
    IncreaseCritical = 2,
    IncreaseDouble = 3,
    IncreaseCounter = 4,
    MpRecovery = 5,
    IncreaseAtt = 6,
    IncreaseDef = 7,
    IncreaseAgi = 8,
    IncreaseMov = 9,
    DecreaseAtt = 10,
    DecreaseDef = 11,
    DecreaseAgi = 12,
    DecreaseMov = 13,
    SetCritical = 14,
    SetDouble = 15,
    SetCounter = 16,
    Skip = 255,
}

public enum GrowthCurveKind : byte
{
    None = 0,
    Linear = 1,
    Late = 2,
    Early = 3,
    Middle = 4,
    EarlyAndLate = 5,
}

public enum ItemBreakType : byte
{
    Flames = 0,
    Pieces = 1,
    Split = 2,
    Mangled = 3,
    Rusted = 4,
}

/// <summary>
/// Each member is one bit, so a type byte can combine them: Weapon plus Cursed is 2 + 64 = 66.
/// BattleSession allows a discard only while the Unsellable bit is clear.
/// </summary>
[Flags]
public enum ItemTypeFlags : byte
{
    None = 0,
    Undefined = 1,
    Weapon = 2,
    Ring = 4,
    Rare = 8,
    Unsellable = 16,
    Consumable = 32,
    Cursed = 64,
    Breakable = 128,
}

public enum MoveType : byte
{
    Unrestricted = 0,
    Regular = 1,
    Centaur = 2,
    Stealth = 3,
    BrassGunner = 4,
    Flying = 5,
    Hovering = 6,
    Aquatic = 7,
    Archer = 8,
    CentaurArcher = 9,
    StealthArcher = 10,
    Mage = 11,
    Healer = 12,
}

public enum ResistanceSetting : byte
{
    Neutral = 0,
    Minor = 1,
    Major = 2,
    WeaknessOrImmunity = 3,
}

/// <summary>
/// Values step by two from 0 to 14, so odd bytes match no member.
/// </summary>
public enum SpellElement : byte
{
    Wind = 0,
    Lightning = 2,
    Ice = 4,
    Fire = 6,
    Neutral = 8,
    Unused1 = 10,
    Unused2 = 12,
    Status = 14,
}

public enum SpellKind : byte
{
    Attack = 0,
    Heal = 1,
    Support = 2,
    Special = 3,
}
