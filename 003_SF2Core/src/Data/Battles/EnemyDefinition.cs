namespace SF2.Core.Data.Battles;

using System.Collections.Immutable;
using SF2.Core.Battle;

/// <summary>
/// One enemy type: its stats, item and spell slots, initial status, movement type and AI bitfield.
/// </summary>
public sealed record EnemyDefinition(
    int Index,
    byte UnknownByte,
    byte SpellPower,
    byte Level,
    ushort MaxHp,
    byte MaxMp,
    byte Attack,
    byte Defense,
    byte Agility,
    byte Move,
    ushort Resistance,
    byte Prowess,
    ImmutableArray<ItemSlot> Items,
    ImmutableArray<SpellSlot> Spells,
    ushort InitialStatus,
    int MoveType,
    ushort AiBitfield)
{
    /// <summary>The high bit of <see cref="Agility"/>, marking a second turn.</summary>
    public bool HasSecondTurn => (Agility & 0x80) != 0;

    /// <summary>The agility with the second-turn bit removed.</summary>
    public int BaseAgility => Agility & 0x7F;
}
