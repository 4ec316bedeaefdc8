using System.Collections.Immutable;

namespace SF2.Core.Data.Services;

/// <summary>A shop's inventory: the shop index and its item bytes.</summary>
public sealed record ShopInventory(int ShopIndex, ImmutableArray<byte> Items);

/// <summary>Dialogue properties of a mapsprite: its portrait and speech
/// sound effect.</summary>
public readonly record struct MapspriteDialogueProperty(
    byte Mapsprite, byte Portrait, byte SpeechSfx);

/// <summary>One record of the special caravan's description message pool:
/// the item byte, the message's line count, and the 0-based index of its
/// first message.</summary>
public sealed record SpecialCaravanDescription(
    byte Item, byte LineCount, int FirstMessageIndex);

/// <summary>One weighted weapon-choice row of the special caravan's tables:
/// a 1-in-OneInChance chance for the item.</summary>
public readonly record struct MithrilWeaponChoice(byte OneInChance, byte Item);

/// <summary>Mithril_Weapon_Table_N: its index and weapon-choice rows.</summary>
public sealed record MithrilWeaponTable(
    int Index, ImmutableArray<MithrilWeaponChoice> Choices);

/// <summary>Mithril_Weapon_Class_Group_N: its index and u16 character-class
/// bitmasks.</summary>
public sealed record MithrilWeaponClassGroup(
    int Index, ImmutableArray<ushort> Classes);
