/*
 * Holds the data and lookups behind the member screen. IconSlot places one icon at a tile cell,
 * and MemberWindow pairs a tile window with its icons for MemberRender.Window. MemberScreenSource
 * wraps the ROM content together with a delegate that supplies the battle state. Because State
 * calls that delegate on every read, names, flags, gold and portraits always reflect the current
 * battle.
 */
using Godot;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

/// <summary>
/// One icon window slot: the destination cell, what fills it, which index and whether the entry's
/// broken bit is set.
/// </summary>
public readonly record struct IconSlot(int X, int Y, IconKind Kind, int Index, bool Broken = false);

public sealed record MemberWindow(TileWindow Window, IReadOnlyList<IconSlot> Icons);

public sealed class MemberScreenSource(RomContent content, Func<BattleState> state)
{
    public BattleState State => state();
    public MemberScreenGraphics Layouts => content.MemberLayouts;

    public bool IsAlly(Combatant c) => c.Side == SF2.Core.Battle.Side.Ally;
    /// <summary>
    /// An ally with a null name shows as "ALLY" plus its index. An enemy's name comes from its
    /// EnemyType, which must be set.
    /// </summary>
    public string NameOf(Combatant c) => IsAlly(c) ? c.Name ?? $"ALLY {c.Index}" : content.EnemyName(c.EnemyType!.Value);
    /// <summary>
    /// This returns an empty string when the class is null or lies past the end of the name table.
    /// </summary>
    public string ClassName(Combatant c)
        => c.Class is { } k && k < content.ClassNames.Count ? content.ClassNames[k] : "";
    public string ItemName(int item) => content.BattleData.Items[item].Name;
    public string SpellName(int spell) => content.BattleData.Spells.NameOf(spell);

    public bool SpellAffectedBySilence(SpellSlot slot)
    {
        // The spell number goes in the low six bits and level minus one in the top two. For
        // example, spell 5 at level 3 gives 5 | (2 << 6) = 133.
        var byte1 = new SF2.Core.Data.SpellEntry((byte)(slot.Spell | (slot.Level - 1) << 6));
        return content.BattleData.Spells.Find(byte1).Properties.AffectedBySilence;
    }

    public bool Flag(int number) => State.SetFlags.Contains(number);
    public uint Gold => State.Gold;

    /// <summary>
    /// Enemies get -1. Allies use their own index, except for five classes that map to portraits 47
    /// to 51, so class 26 gives portrait 48.
    /// </summary>
    public int PortraitIndex(Combatant c)
    {
        if (!IsAlly(c)) return -1;
        return c.Class switch
        {
            12 => 47,
            26 => 48,
            24 => 49,
            27 => 50,
            28 => 51,
            _ => c.Index,
        };
    }
}
