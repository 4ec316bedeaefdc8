namespace SF2.Core.Battle;

/// <summary>
/// The scratch board that <c>GetTargets</c> fills.
/// </summary>
public sealed class AiTargetingScratch
{
    /// <summary>The capacity of the scratch board.</summary>
    public const int Capacity = 48;

    /// <summary>The attack line result, in destination order.</summary>
    public byte[] AttackTargets { get; set; } = System.Array.Empty<byte>();

    /// <summary>The spell line result.</summary>
    public byte[] SpellTargets { get; set; } = System.Array.Empty<byte>();

    /// <summary>The item line result.</summary>
    public byte[] ItemTargets { get; set; } = System.Array.Empty<byte>();

    /// <summary>The attack line's used destinations in visiting order.</summary>
    public byte[] AttackMovement { get; set; } = System.Array.Empty<byte>();

    /// <summary>The spell line's visiting-order string.</summary>
    public byte[] SpellMovement { get; set; } = System.Array.Empty<byte>();

    /// <summary>The item line's visiting-order string.</summary>
    public byte[] ItemMovement { get; set; } = System.Array.Empty<byte>();

    /// <summary>The attack priority field.</summary>
    public byte[] AttackPriorities { get; set; } = System.Array.Empty<byte>();

    /// <summary>The spell priority field.</summary>
    public byte[] SpellPriorities { get; set; } = System.Array.Empty<byte>();

    /// <summary>The item priority field.</summary>
    public byte[] ItemPriorities { get; set; } = System.Array.Empty<byte>();

    /// <summary>The count of meaningful bytes in the attack line.</summary>
    public int AttackTargetCount { get; set; }

    /// <summary>The count of meaningful bytes in the spell line.</summary>
    public int SpellTargetCount { get; set; }

    /// <summary>The count of meaningful bytes in the item line.</summary>
    public int ItemTargetCount { get; set; }

    /// <summary>The item slot the item line was filled for.</summary>
    public int ItemSlot { get; set; }

    /// <summary>The spell the spell line was filled for.</summary>
    public int Spell { get; set; }
}
