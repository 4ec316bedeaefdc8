#nullable enable

namespace SF2.Core.Battle;

/// <summary>
/// Battle combatant. Stats use <see cref="Stat"/> so item and status
/// modifiers can be added without discarding the original value. The <see cref="Side"/> field
/// distinguishes player forces from enemy units in one collection.
/// </summary>
public sealed class Combatant
{
    public int Index { get; set; }
    public Side Side { get; set; }
    /// <summary>
    /// Name is null by default despite its non-nullable type, so it must be set before it is read.
    /// </summary>
    public string Name { get; set; } = null!;
    public int? Class { get; set; }
    public int? SpellPower { get; set; }
    public int Level { get; set; }
    public int HpMax { get; set; }
    public int Hp { get; set; }
    public int MpMax { get; set; }
    public int Mp { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Exp { get; set; }
    public int MoveType { get; set; }
    public int AiCommandSet { get; set; }
    public int? Kills { get; set; }
    public int? Defeats { get; set; }
    public int? PrimaryOrder { get; set; }
    public int? SecondaryOrder { get; set; }
    public int Activation { get; set; }
    public int? Region1 { get; set; }
    public int? Region2 { get; set; }
    public int? EnemyType { get; set; }

    /// <summary>
    /// Stat is an immutable record, so applying a modifier means assigning a new Stat, for example
    /// with `with { Current = ... }`, which keeps Base unchanged.
    /// </summary>
    public Stat Attack { get; set; } = new(0, 0);
    public Stat Defense { get; set; } = new(0, 0);
    public Stat Agility { get; set; } = new(0, 0);
    public Stat Move { get; set; } = new(0, 0);
    public Stat Resistance { get; set; } = new(0, 0);
    public Stat Prowess { get; set; } = new(0, 0);
    /// <summary>
    /// Items and Spells default to empty arrays, so an unset combatant has no slots instead of a
    /// null array.
    /// </summary>
    public ItemSlot[] Items { get; set; } = System.Array.Empty<ItemSlot>();
    public SpellSlot[] Spells { get; set; } = System.Array.Empty<SpellSlot>();
    public StatusEffects Status { get; set; } = StatusEffects.None;

    // X=-1 marks off-map and Hp=0 marks defeated combatants.
    public bool IsActive => X >= 0 && Hp != 0;
}

/// <summary>Base/current pair for scalar values affected by equipment or temporary effects.</summary>
public sealed record Stat(int Base, int Current);

/// <summary>
/// Item bag slot. The booleans describe the ROM word layout.
/// </summary>
public sealed record ItemSlot(
    int Item,
    bool Equipped,
    bool AiUsable,
    bool DroppedByEnemy,
    bool Broken);

public sealed record SpellSlot(int Spell, int Level);

public sealed record StatusEffects(
    bool Stun,
    bool Poison,
    bool Curse,
    bool Muddle2,
    int Muddle,
    int Sleep,
    int Silence,
    int Slow,
    int Boost,
    int AttackUp)
{
    /// <summary>
    /// This is one shared instance. The record is immutable, so derive changed states with `with`
    /// instead of mutating it.
    /// </summary>
    public static readonly StatusEffects None = new(false, false, false, false, 0, 0, 0, 0, 0, 0);
}

/// <summary>
/// AI memory.
/// <see cref="LastTarget"/> stores last-target values;
/// <see cref="Memory"/> stores memory bytes;
/// <see cref="NewlyTriggeredRegions"/> holds newly triggered region bits.
/// </summary>
public sealed record AiMemory(byte[] LastTarget, byte[] Memory, ushort NewlyTriggeredRegions);

/// <summary>Battle control options.</summary>
public sealed record BattleOptions(bool AutoBattle, bool ControlOpponent, bool DebugMode);

/// <summary>
/// ROM item word encoding. Bit layout:
/// 128 equipped, 8192 AI-usable, 16384 dropped, 32768 broken.
/// </summary>
public static class ItemEntry
{
    private const int EquippedBit = 0x80;
    private const int AiUsableBit = 0x2000;
    private const int DroppedBit = 0x4000;
    private const int BrokenBit = 0x8000;

    /// <summary>
    /// Item is OR'd in without masking, so any of its own bits at 0x80, 0x2000, 0x4000 or 0x8000
    /// reads back as that flag. Example: item 5, equipped and broken, gives 5 | 0x80 | 0x8000 =
    /// 0x8085 (32901).
    /// </summary>
    public static int Word(ItemSlot slot) =>
        slot.Item |
        (slot.Equipped ? EquippedBit : 0) |
        (slot.AiUsable ? AiUsableBit : 0) |
        (slot.DroppedByEnemy ? DroppedBit : 0) |
        (slot.Broken ? BrokenBit : 0);
}
