namespace SF2.Core.Script;

/// <summary>Opcodes of actscript commands, as ints for the command records' bases.</summary>
public static class BattleEventCommandCode
{
    /// <summary>Command 1B: <see cref="ActSetOrientation"/>.</summary>
    public const int SetOrientation = 0x1B;

    /// <summary>Command 1C: <see cref="ActSetTransparency"/>.</summary>
    public const int SetTransparency = 0x1C;

    /// <summary>Command 1D: <see cref="ActSetGhost"/>.</summary>
    public const int SetGhost = 0x1D;

    /// <summary>Command 1E: <see cref="ActSetAnimationSpeedX2"/>.</summary>
    public const int SetAnimationSpeedX2 = 0x1E;

    /// <summary>Command 1F: <see cref="ActSetResizable"/>.</summary>
    public const int SetResizable = 0x1F;

    /// <summary>Command 20: <see cref="ActSetImmersed"/>.</summary>
    public const int SetImmersed = 0x20;

    /// <summary>Command 21: <see cref="ActSetFlagA4"/>.</summary>
    public const int SetFlagA4 = 0x21;

    /// <summary>Command 22: <see cref="ActSetFacing"/>.</summary>
    public const int SetFacing = 0x22;

    /// <summary>Command 23: <see cref="ActPlaySound"/>.</summary>
    public const int PlaySound = 0x23;

    /// <summary>Command 30: <see cref="ActBranch"/>, relative to the command's own address.</summary>
    public const int Branch = 0x30;
}
