using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// The inventory's 163 icons and the status effects' sprites — ROM graphics a view needs
/// before it can draw anything with an item in its hand.
/// </summary>
public sealed record IconGraphics(
    ImmutableArray<IndexedImage> Icons,
    ImmutableArray<IndexedImage> Highlighted,
    ImmutableArray<StatusEffectIcon> StatusEffects)
{
    /// <summary>Sixteen by twenty-four.</summary>
    public const int Width = 16;
    /// <summary>
    /// Each icon is 16 × 24 = 384 indices, the count BrokenItemIcon walks.
    /// </summary>
    public const int Height = 24;

    /// <summary>The table's size — every number the entries name below index it.</summary>
    public const int Count = 163;

    /// <summary>The empty slot's icon, drawn blank.</summary>
    public const int Nothing = 127;

    /// <summary>The unarmed entry's icon.</summary>
    public const int Unarmed = 128;

    /// <summary>Icon 130, the first of the spells' icons.</summary>
    public const int SpellsStart = 130;

    /// <summary>Icons 146 and 147: the light and evil jewels.</summary>
    public const int JewelOfLight = 146;
    public const int JewelOfEvil = 147;

    /// <summary>Icon 148: the broken overlay.</summary>
    public const int CracksOverlay = 148;

    /// <summary>The low seven bits of an item entry: its icon number.</summary>
    public const int ItemIndexMask = 0x7F;

    /// <summary>Entry 128 is the unarmed entry.</summary>
    public const int UnarmedEntry = 0x80;

    /// <summary>The low six bits of a spell entry, by which icon number 130 + it is drawn.</summary>
    public const int SpellIndexMask = 0x3F;

    /// <summary>A spell entry of 63 is the empty flag: the cell shows icon 127, blank.</summary>
    public const int NoSpell = 0x3F;

    /// <summary>The entry's icon number in the shared table: the unarmed icon for the
    /// unarmed entry, otherwise the entry's low seven bits.</summary>
    public static int ItemIconNumber(int itemEntry) =>
        itemEntry == UnarmedEntry ? Unarmed : itemEntry & ItemIndexMask;

    /// <summary>A spell entry's icon number: 127 (blank) for the empty flag, otherwise
    /// 130 + the entry's low six bits.</summary>
    public static int SpellIconNumber(int spellEntry)
    {
        // Bits above the low six are dropped first. For example, 0x45 gives 5, icon 135, and 0x7F
        // gives 63, the blank icon 127.
        int index = spellEntry & SpellIndexMask;
        return index == NoSpell ? Nothing : SpellsStart + index;
    }

    /// <summary>Whether a number lies in the icon table.</summary>
    public static bool HasIcon(int iconNumber) => (uint)iconNumber < Count;

    /// <summary>One icon of the set it asks for.</summary>
    public IndexedImage Icon(int iconNumber, bool highlighted = false)
    {
        // The uint compare in HasIcon also rejects negative numbers.
        if (!HasIcon(iconNumber))
            throw new ArgumentOutOfRangeException(
                nameof(iconNumber),
                $"The ROM's icon table has {Count} icons (0-{Count - 1}), not icon {iconNumber}.");
        // Highlighted is indexed by the same numbers, so it needs all Count entries.
        return highlighted ? Highlighted[iconNumber] : Icons[iconNumber];
    }

    /// <summary>One item's icon of the set it asks for.</summary>
    public IndexedImage ItemIcon(int itemEntry, bool highlighted = false) =>
        Icon(ItemIconNumber(itemEntry), highlighted);

    /// <summary>One spell's icon of the set it asks for.</summary>
    public IndexedImage SpellIcon(int spellEntry, bool highlighted = false) =>
        Icon(SpellIconNumber(spellEntry), highlighted);

    /// <summary>
    /// A broken item's picture: its icon on the cracks overlay, joined of the overlay's
    /// opaque pixels and the item's own elsewhere.
    /// </summary>
    public IndexedImage BrokenItemIcon(int itemEntry)
    {
        IndexedImage icon = ItemIcon(itemEntry);
        // The overlay always comes from the plain set.
        IndexedImage cracks = Icons[CracksOverlay];
        ImmutableArray<byte>.Builder merged = ImmutableArray.CreateBuilder<byte>(Width * Height);
        // Both images are walked as Width × Height, so icon 148 and the item's icon must have that
        // size.
        for (int i = 0; i < Width * Height; i++)
            merged.Add(cracks.Pixels[i] != 0 ? cracks.Pixels[i] : icon.Pixels[i]);
        return new IndexedImage(Width, Height, merged.MoveToImmutable());
    }

    /// <summary>The sprite to draw for one status effect.</summary>
    public StatusEffectIcon StatusEffect(StatusEffectKind kind) => StatusEffects[(int)kind];
}
