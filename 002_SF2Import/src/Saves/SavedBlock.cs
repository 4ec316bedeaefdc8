/*
 * Converts a save slot's 4,016-byte block to a GameState and back. Read takes each field from a
 * fixed offset: the 56-byte combatant entries, big-endian 16- and 32-bit numbers, packed item,
 * spell and status words, and flag sets stored with two different bit orders. It fills the
 * battle-only parts with empty values. Write clears the block and encodes the same fields at the
 * same offsets through matching helpers, so a change to any Read helper needs the same change to
 * its Put or Write twin. SaveRam spreads the block over every second SRAM byte and adds its
 * checksum around these calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Game;

namespace SF2.Import.Saves;

/// <summary>
/// The 4,016-byte block a save slot holds in cartridge SRAM: the combatant
/// structs, the caravan and its gold, the story flags, where the party is,
/// the open battle, the raft, the message-window options, suspended-battle
/// time, special-battle score, enemy item drops and mithril orders.
/// </summary>
public static class SavedBlock
{
    /// <summary>The block's length in bytes.</summary>
    public const int Size = 0xFB0;

    /// <summary>
    /// The 64 entries of 56 bytes fill offsets 0 to 3583, so the gold at 3584 follows directly; the
    /// offsets below run in address order up to Size.
    /// </summary>
    private const int CombatantData = 0;
    private const int CombatantEntrySize = 56;
    private const int CombatantSlots = 64;
    private const int NameLength = 10;

    private const int Gold = 3584;
    private const int DealsItems = 3588;
    private const int CaravanItemCount = 3652;
    private const int CaravanItems = 3654;
    private const int CaravanCapacity = 64;

    /// <summary>
    /// The story-flag bitfield runs from here to the battle area, 128 bytes or 1,024 flags.
    /// </summary>
    private const int GameFlags = 3718;

    private const int BattleArea = 3846;
    private const int PlayerType = 3856;
    private const int CurrentMap = 3857;
    private const int CurrentBattle = 3858;
    private const int Raft = 3859;
    private const int MessageSpeed = 3863;
    private const int NoBattleMessages = 3864;
    private const int EgressMap = 3865;
    private const int TurnOrder = 3866;
    /// <summary>
    /// Each turn-order entry is two bytes, combatant then score, so the 64 entries end exactly
    /// where CurrentTurn starts (3866 + 128 = 3994).
    /// </summary>
    private const int TurnOrderEntries = 64;
    private const int CurrentTurn = 3994;

    private const int SuspendedSeconds = 3996;
    private const int SpecialBattleRecord = 4000;
    private const int EnemyItemDropFlags = 4004;
    /// <summary>
    /// The four 16-bit mithril orders end at 4016, which is Size.
    /// </summary>
    private const int MithrilOrders = 4008;
    private const int MithrilOrderSlots = 4;

    /// <summary>
    /// 0xFF means no battle in CurrentBattle and an unused pair in the turn order.
    /// </summary>
    private const int NoBattle = 0xFF;

    /// <summary>COMBATANT_STRUCT offsets within a 56-byte entry.</summary>
    private const int EntryClass = 10;

    private const int EntryLevel = 11;
    private const int EntryHpMax = 12;
    private const int EntryHp = 14;
    private const int EntryMpMax = 16;
    private const int EntryMp = 17;
    private const int EntryAttack = 18;
    private const int EntryDefense = 20;
    private const int EntryAgility = 22;
    private const int EntryMove = 24;
    private const int EntryResistance = 26;
    private const int EntryProwess = 30;
    private const int EntryItems = 32;
    private const int EntrySpells = 40;
    private const int EntryStatus = 44;
    private const int EntryX = 46;
    private const int EntryY = 47;
    private const int EntryExp = 48;
    private const int EntryMoveTypeAndAi = 49;
    private const int EntryAllyKills = 50;
    private const int EntryActivation = 52;
    private const int EntryAllyDefeats = 52;
    private const int EntryMoveOrders = 50;
    private const int EntryTriggerRegions = 54;
    private const int EntryEnemyIndex = 55;

    // Item word: index7 | equipped8 | usable_by_enemy13 | dropped14 | broken15.
    private const int ItemIndexMask = 0x7F;
    private const int ItemEquipped = 0x80;
    private const int ItemUsableByAi = 0x2000;
    private const int ItemDroppedByEnemy = 0x4000;
    private const int ItemBroken = 0x8000;

    // Spell byte: index6 | level_index6 (level - 1).
    private const int SpellIndexMask = 0x3F;
    private const int SpellLevelShift = 6;

    /// <summary>
    /// An empty item or caravan slot stores index 0x7F.
    /// </summary>
    private const int EmptyItem = 0x7F;

    /// <summary>
    /// Reads a saved block into a fresh game state; the battle-transient
    /// parts (AI memory, options, scratch, battlescene) start empty.
    /// </summary>
    public static GameState Read(ReadOnlySpan<byte> block)
    {
        // A longer span is accepted; bytes past Size are never read.
        if (block.Length < Size)
            throw new ArgumentException($"the saved block is {Size} bytes, not {block.Length}", nameof(block));

        Combatant?[] combatants = new Combatant?[CombatantSlots];
        for (int slot = 0; slot < CombatantSlots; slot++)
            combatants[slot] = ReadCombatant(block, slot);

        // A stored count above 64 reads only the 64 caravan bytes there are, and bytes past a
        // smaller count are ignored.
        List<byte> caravanItems = new(CaravanCapacity);
        int caravanCount = U16(block, CaravanItemCount);
        for (int slot = 0; slot < Math.Min(caravanCount, CaravanCapacity); slot++)
            caravanItems.Add(block[CaravanItems + slot]);

        // CurrentBattle 0xFF becomes a null Battle, and the turn byte is stored doubled, so a
        // stored 6 reads as turn 3.
        BattleState saved = new()
        {
            Battle = block[CurrentBattle] == NoBattle ? null : block[CurrentBattle],
            Map = block[CurrentMap],
            Area = new BattleArea(block[BattleArea], block[BattleArea + 1], block[BattleArea + 2], block[BattleArea + 3]),
            Combatants = combatants,
            TurnOrder = ReadTurnOrder(block),
            CurrentTurn = block[CurrentTurn] / 2,
            SetFlags = ReadMsbFirstFlags(block, GameFlags, ItemEquipped),
            Gold = U32(block, Gold),
            DealsItems = block.Slice(DealsItems, CaravanCapacity).ToArray(),
            CaravanItems = caravanItems.ToArray(),
            EnemyItemDropFlags = ReadLsbFirstFlags(block, EnemyItemDropFlags, 4),
            Ai = new AiMemory([], [], 0),
            Options = new BattleOptions(false, false, false),
            Scratch = new BattleScratch(),
            Battlescene = null,
        };

        // Vehicle and Ranged throw InvalidDataException on out-of-range bytes, so a corrupt
        // PLAYER_TYPE or a message speed of 4 aborts the whole read rather than yielding a partial
        // state.
        return new GameState
        {
            Saved = saved,
            PlayerType = Vehicle(block[PlayerType]),
            EgressMap = block[EgressMap],
            Raft = new RaftPlacement(block[Raft], block[Raft + 1], block[Raft + 2]),
            MessageSpeed = Ranged(block[MessageSpeed], 3, "MESSAGE_SPEED"),
            NoBattleMessages = Ranged(block[NoBattleMessages], 1, "NO_BATTLE_MESSAGES_TOGGLE") != 0,
            SuspendedBattleSeconds = U32(block, SuspendedSeconds),
            SpecialBattleRecord = U32(block, SpecialBattleRecord),
            MithrilOrders = ReadMithrilOrders(block),
            Marathon = null,
            Field = null,
        };
    }

    public static void Write(Span<byte> block, GameState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (block.Length < Size)
            throw new ArgumentException($"the saved block is {Size} bytes, not {block.Length}", nameof(block));

        // Because of this clear, any byte that no later step writes stays zero, including the
        // whole entry of a null combatant.
        block[..Size].Clear();

        for (int slot = 0; slot < CombatantSlots; slot++)
            WriteCombatant(block, slot, state.Saved.Combatants);

        PutU32(block, Gold, state.Saved.Gold);
        // Deals slots past the array are padded with 0, caravan slots with 0x7F. Only the first 64
        // of either array fit in the block.
        for (int slot = 0; slot < CaravanCapacity; slot++)
            block[DealsItems + slot] = slot < state.Saved.DealsItems.Length ? state.Saved.DealsItems[slot] : (byte)0;

        PutU16(block, CaravanItemCount, state.Saved.CaravanItems.Length);
        for (int slot = 0; slot < CaravanCapacity; slot++)
            block[CaravanItems + slot] = slot < state.Saved.CaravanItems.Length
                ? state.Saved.CaravanItems[slot]
                : (byte)EmptyItem;

        WriteMsbFirstFlags(block, GameFlags, ItemEquipped, state.Saved.SetFlags);

        block[BattleArea] = (byte)state.Saved.Area.X;
        block[BattleArea + 1] = (byte)state.Saved.Area.Y;
        block[BattleArea + 2] = (byte)state.Saved.Area.Width;
        block[BattleArea + 3] = (byte)state.Saved.Area.Height;
        block[PlayerType] = (byte)state.PlayerType;
        block[CurrentMap] = (byte)state.Saved.Map;
        // A null battle is stored as 0xFF, which Read maps back to null.
        block[CurrentBattle] = (byte)(state.Saved.Battle ?? NoBattle);
        block[Raft] = (byte)state.Raft.Map;
        block[Raft + 1] = (byte)state.Raft.X;
        block[Raft + 2] = (byte)state.Raft.Y;
        block[MessageSpeed] = (byte)state.MessageSpeed;
        block[NoBattleMessages] = (byte)(state.NoBattleMessages ? 1 : 0);
        block[EgressMap] = (byte)state.EgressMap;
        WriteTurnOrder(block, state.Saved.TurnOrder);
        // The turn is stored doubled to mirror the halving in Read, so turn 3 is written as 6.
        block[CurrentTurn] = (byte)(2 * state.Saved.CurrentTurn);
        PutU32(block, SuspendedSeconds, state.SuspendedBattleSeconds);
        PutU32(block, SpecialBattleRecord, state.SpecialBattleRecord);
        WriteLsbFirstFlags(block, EnemyItemDropFlags, 4, state.Saved.EnemyItemDropFlags);
        // Order slots past the state's array are written as 0. Read always returns exactly four
        // orders.
        for (int order = 0; order < MithrilOrderSlots; order++)
            PutU16(block, MithrilOrders + 2 * order, order < state.MithrilOrders.Length ? state.MithrilOrders[order] : 0);
    }

    private static int[] ReadMithrilOrders(ReadOnlySpan<byte> block)
    {
        int[] orders = new int[MithrilOrderSlots];
        for (int order = 0; order < orders.Length; order++)
            orders[order] = U16(block, MithrilOrders + 2 * order);
        return orders;
    }

    private static Combatant ReadCombatant(ReadOnlySpan<byte> block, int slot)
    {
        bool extra = slot >= EntryItems;
        // Entries sit back to back, so slot 2 starts at byte 112.
        ReadOnlySpan<byte> entry = block.Slice(slot * CombatantEntrySize, CombatantEntrySize);
        // X and Y are signed bytes. The move-type byte holds the move type in its high nibble and
        // the AI command set in its low one, so 0x23 gives 2 and 3.
        Combatant combatant = new()
        {
            Index = extra ? ItemEquipped + (slot - EntryItems) : slot,
            Side = extra ? Side.Enemy : Side.Ally,
            Name = extra ? null : Name(entry[..NameLength]),
            Class = extra ? null : entry[EntryClass],
            SpellPower = extra ? entry[EntryClass] : null,
            Level = entry[EntryLevel],
            HpMax = U16(entry, EntryHpMax),
            Hp = U16(entry, EntryHp),
            MpMax = entry[EntryMpMax],
            Mp = entry[EntryMp],
            Attack = new Stat(entry[EntryAttack], entry[EntryAttack + 1]),
            Defense = new Stat(entry[EntryDefense], entry[EntryDefense + 1]),
            Agility = new Stat(entry[EntryAgility], entry[EntryAgility + 1]),
            Move = new Stat(entry[EntryMove], entry[EntryMove + 1]),
            Resistance = new Stat(U16(entry, EntryResistance), U16(entry, EntryResistance + 2)),
            Prowess = new Stat(entry[EntryProwess], entry[EntryProwess + 1]),
            Items =
            [
                Item(U16(entry, EntryItems)),
                Item(U16(entry, EntryItems + 2)),
                Item(U16(entry, EntryItems + 4)),
                Item(U16(entry, EntryItems + 6)),
            ],
            Spells =
            [
                Spell(entry[EntrySpells]),
                Spell(entry[EntrySpells + 1]),
                Spell(entry[EntrySpells + 2]),
                Spell(entry[EntrySpells + 3]),
            ],
            Status = Status(U16(entry, EntryStatus)),
            X = (sbyte)entry[EntryX],
            Y = (sbyte)entry[EntryY],
            Exp = entry[EntryExp],
            MoveType = entry[EntryMoveTypeAndAi] >> 4,
            AiCommandSet = entry[EntryMoveTypeAndAi] & 0xF,
            Activation = U16(entry, EntryActivation),
        };
        if (extra)
        {
            combatant.PrimaryOrder = entry[EntryMoveOrders];
            combatant.SecondaryOrder = entry[EntryMoveOrders + 1];
            // The trigger-region byte packs region 1 in the high nibble and region 2 in the low
            // one, so 0x35 gives 3 and 5.
            combatant.Region1 = entry[EntryTriggerRegions] >> 4;
            combatant.Region2 = entry[EntryTriggerRegions] & 0xF;
            combatant.EnemyType = entry[EntryEnemyIndex];
        }
        else
        {
            combatant.Kills = U16(entry, EntryAllyKills);
            combatant.Defeats = U16(entry, EntryAllyDefeats);
        }

        return combatant;
    }

    private static void WriteCombatant(Span<byte> block, int slot, Combatant?[] combatants)
    {
        Span<byte> entry = block.Slice(slot * CombatantEntrySize, CombatantEntrySize);
        // Slots past the end of the array count as null, so a short array leaves its remaining
        // entries zeroed by the clear in Write.
        Combatant? combatant = slot < combatants.Length ? combatants[slot] : null;
        bool extra = slot >= EntryItems;
        if (combatant is null)
            return;

        if (extra)
            entry[CombatantData] = (byte)(combatant.EnemyType ?? 0);
        else
            WriteName(entry[..NameLength], combatant.Name);
        entry[EntryClass] = (byte)(extra ? combatant.SpellPower ?? 0 : combatant.Class ?? 0);
        entry[EntryLevel] = (byte)combatant.Level;
        PutU16(entry, EntryHpMax, combatant.HpMax);
        PutU16(entry, EntryHp, combatant.Hp);
        entry[EntryMpMax] = (byte)combatant.MpMax;
        entry[EntryMp] = (byte)combatant.Mp;
        PutStat(entry, EntryAttack, combatant.Attack);
        PutStat(entry, EntryDefense, combatant.Defense);
        PutStat(entry, EntryAgility, combatant.Agility);
        PutStat(entry, EntryMove, combatant.Move);
        PutU16(entry, EntryResistance, combatant.Resistance.Base);
        PutU16(entry, EntryResistance + 2, combatant.Resistance.Current);
        PutStat(entry, EntryProwess, combatant.Prowess);
        // Slot yields null past the end of a short or null array, which stores 0x7F for an item
        // and 0x3F for a spell.
        for (int item = 0; item < 4; item++)
            PutU16(entry, EntryItems + 2 * item, ItemWord(Slot(combatant.Items, item)));
        for (int spell = 0; spell < 4; spell++)
            entry[EntrySpells + spell] = SpellByte(Slot(combatant.Spells, spell));
        PutU16(entry, EntryStatus, StatusWord(combatant.Status));
        entry[EntryX] = (byte)(sbyte)combatant.X;
        entry[EntryY] = (byte)(sbyte)combatant.Y;
        entry[EntryExp] = (byte)combatant.Exp;
        // Only the AI command set is masked to four bits before packing. The move type is shifted
        // into the high nibble.
        entry[EntryMoveTypeAndAi] = (byte)((combatant.MoveType << 4) | (combatant.AiCommandSet & 0xF));
        PutU16(entry, EntryActivation, combatant.Activation);
        if (extra)
        {
            entry[EntryMoveOrders] = (byte)(combatant.PrimaryOrder ?? 0);
            entry[EntryMoveOrders + 1] = (byte)(combatant.SecondaryOrder ?? 0);
            entry[EntryTriggerRegions] = (byte)((combatant.Region1 ?? 0) << 4 | ((combatant.Region2 ?? 0) & 0xF));
            entry[EntryEnemyIndex] = (byte)(combatant.EnemyType ?? 0);
        }
        else
        {
            PutU16(entry, EntryAllyKills, combatant.Kills ?? 0);
            PutU16(entry, EntryAllyDefeats, combatant.Defeats ?? 0);
        }
    }

    /// <summary>
    /// Returns the element at index, or null when the array is null or shorter than index + 1.
    /// </summary>
    private static T? Slot<T>(T[]? values, int index) where T : class =>
        index < (values?.Length ?? 0) ? values![index] : null;

    /// <summary>Latin-1 text, cut at the first zero byte.</summary>
    private static string Name(ReadOnlySpan<byte> bytes)
    {
        int terminator = bytes.IndexOf((byte)0);
        return System.Text.Encoding.Latin1.GetString(terminator < 0 ? bytes : bytes[..terminator]);
    }

    /// <summary>
    /// The field is zeroed first, so a shorter name leaves trailing zeros that Name stops at.
    /// </summary>
    private static void WriteName(Span<byte> bytes, string? name)
    {
        bytes.Clear();
        if (string.IsNullOrEmpty(name))
            return;
        byte[] encoded = System.Text.Encoding.Latin1.GetBytes(name);
        // Names longer than 10 bytes are cut. A name of exactly 10 bytes has no terminator, which
        // Name handles by reading the whole field.
        encoded.AsSpan(0, Math.Min(encoded.Length, bytes.Length)).CopyTo(bytes);
    }

    /// <summary>
    /// Writes base then current, each cut to one byte. Resistance uses two 16-bit words instead and
    /// is written separately.
    /// </summary>
    private static void PutStat(Span<byte> b, int offset, Stat stat)
    {
        b[offset] = (byte)stat.Base;
        b[offset + 1] = (byte)stat.Current;
    }

    /// <summary>
    /// The low seven bits are the item index, and bits 7, 13, 14 and 15 are flags. For example,
    /// 0x2085 gives item 5, equipped and usable by the AI.
    /// </summary>
    private static ItemSlot? Item(ushort word) => new(
        word & ItemIndexMask,
        (word & ItemEquipped) != 0,
        AiUsable: (word & ItemUsableByAi) != 0,
        DroppedByEnemy: (word & ItemDroppedByEnemy) != 0,
        Broken: (word & ItemBroken) != 0);

    /// <summary>
    /// A null slot writes 0x007F, the empty index with no flags. Otherwise the index is masked to
    /// seven bits and each flag ORs in its bit.
    /// </summary>
    private static ushort ItemWord(ItemSlot? slot) => slot is null
        ? (ushort)EmptyItem
        : (ushort)((slot.Item & ItemIndexMask)
            | (slot.Equipped ? ItemEquipped : 0)
            | (slot.AiUsable ? ItemUsableByAi : 0)
            | (slot.DroppedByEnemy ? ItemDroppedByEnemy : 0)
            | (slot.Broken ? ItemBroken : 0));

    /// <summary>
    /// The low six bits are the spell index, and the top two hold level minus one. So 0x45 gives
    /// spell 5 at level 2.
    /// </summary>
    private static SpellSlot? Spell(byte b) => new(b & SpellIndexMask, (b >> SpellLevelShift) + 1);

    /// <summary>
    /// A null slot writes 0x3F. Otherwise levels 1 to 4 map back to the top two bits.
    /// </summary>
    private static byte SpellByte(SpellSlot? slot) =>
        slot is null ? (byte)SpellIndexMask : (byte)((slot.Spell & SpellIndexMask) | ((slot.Level - 1) << SpellLevelShift));

    /// <summary>
    /// The low four bits are single flags, followed by six two-bit counters from bit 4 upward. So
    /// 0x0130 gives Muddle 3 and Silence 1.
    /// </summary>
    private static StatusEffects Status(ushort w) => new(
        (w & 0x0001) != 0,
        (w & 0x0002) != 0,
        (w & 0x0004) != 0,
        (w & 0x0008) != 0,
        (w >> 4) & 3,
        (w >> 6) & 3,
        (w >> 8) & 3,
        (w >> 10) & 3,
        (w >> 12) & 3,
        (w >> 14) & 3);

    /// <summary>
    /// Each counter is masked to two bits, so a value of 5 is stored as 1.
    /// </summary>
    private static ushort StatusWord(StatusEffects s) => (ushort)(
        (s.Stun ? 1 : 0)
        | (s.Poison ? 2 : 0)
        | (s.Curse ? 4 : 0)
        | (s.Muddle2 ? 8 : 0)
        | ((s.Muddle & 3) << 4)
        | ((s.Sleep & 3) << 6)
        | ((s.Silence & 3) << 8)
        | ((s.Slow & 3) << 10)
        | ((s.Boost & 3) << 12)
        | ((s.AttackUp & 3) << 14));

    /// <summary>
    /// Reading stops at the first 0xFF combatant byte, so the result holds only the leading used
    /// pairs. Each score is read as a signed byte.
    /// </summary>
    private static TurnEntry[] ReadTurnOrder(ReadOnlySpan<byte> block)
    {
        List<TurnEntry> entries = [];
        for (int entry = 0; entry < TurnOrderEntries; entry++)
        {
            byte combatant = block[TurnOrder + 2 * entry];
            if (combatant == NoBattle)
                break;
            entries.Add(new TurnEntry(combatant, (sbyte)block[TurnOrder + 2 * entry + 1]));
        }

        return entries.ToArray();
    }

    private static void WriteTurnOrder(Span<byte> block, TurnEntry[] entries)
    {
        for (int entry = 0; entry < TurnOrderEntries; entry++)
        {
            // Unused entries are written as the pair 0xFF 0xFF, which ends the list for
            // ReadTurnOrder.
            byte combatant = entry < entries.Length ? (byte)entries[entry].Combatant : (byte)NoBattle;
            block[TurnOrder + 2 * entry] = combatant;
            block[TurnOrder + 2 * entry + 1] = entry < entries.Length ? (byte)entries[entry].Score : (byte)NoBattle;
        }
    }

    /// <summary>
    /// Within each byte, flag numbering starts at the top bit. A byte 1 holding 0x40 yields flag 9
    /// (8 + 1).
    /// </summary>
    private static int[] ReadMsbFirstFlags(ReadOnlySpan<byte> block, int offset, int bytes)
    {
        List<int> set = [];
        for (int b = 0; b < bytes; b++)
        for (int bit = 0; bit < 8; bit++)
            if ((block[offset + b] & (ItemEquipped >> bit)) != 0)
                set.Add(b * 8 + bit);
        return set.ToArray();
    }

    private static void WriteMsbFirstFlags(Span<byte> block, int offset, int bytes, int[] set)
    {
        byte[] region = new byte[bytes];
        foreach (int flag in set)
        {
            // Masking with the region's bit count minus one wraps flag numbers that are too large.
            // For a four-byte region, flag 33 sets the same bit as flag 1. Duplicate flags are
            // harmless because bits are ORed.
            int index = flag & (bytes * 8 - 1);
            region[index / 8] |= (byte)(ItemEquipped >> (index % 8));
        }

        region.CopyTo(block[offset..]);
    }

    /// <summary>
    /// Within each byte, flag numbering starts at the low bit. A byte 1 holding 0x04 yields flag 10
    /// (8 + 2).
    /// </summary>
    private static int[] ReadLsbFirstFlags(ReadOnlySpan<byte> block, int offset, int bytes)
    {
        List<int> set = [];
        for (int b = 0; b < bytes; b++)
        for (int bit = 0; bit < 8; bit++)
            if ((block[offset + b] & (1 << bit)) != 0)
                set.Add(b * 8 + bit);
        return set.ToArray();
    }

    private static void WriteLsbFirstFlags(Span<byte> block, int offset, int bytes, int[] set)
    {
        byte[] region = new byte[bytes];
        foreach (int flag in set)
        {
            int index = flag & (bytes * 8 - 1);
            region[index / 8] |= (byte)(1 << (index % 8));
        }

        region.CopyTo(block[offset..]);
    }

    /// <summary>
    /// Accepts only byte values that are defined members of PlayerVehicle, and throws on any other.
    /// </summary>
    private static PlayerVehicle Vehicle(byte value) =>
        Enum.IsDefined(typeof(PlayerVehicle), (int)value)
            ? (PlayerVehicle)value
            : throw new InvalidDataException($"PLAYER_TYPE {value} is not Bowie, the caravan or the raft");

    /// <summary>
    /// Accepts 0 to max inclusive. Larger values throw an exception that carries the field name.
    /// </summary>
    private static int Ranged(byte value, int max, string name) =>
        value <= max ? value : throw new InvalidDataException($"{name} {value} is above {max}");

    /// <summary>
    /// Big-endian, so the bytes 0x01 0x2C read as 300.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> bytes, int offset) =>
        (ushort)((bytes[offset] << 8) | bytes[offset + 1]);

    /// <summary>
    /// Big-endian, with the first byte the most significant.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> bytes, int offset) =>
        ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];

    /// <summary>
    /// Only the low 16 bits are kept, so 65,536 is stored as 0.
    /// </summary>
    private static void PutU16(Span<byte> bytes, int offset, int value)
    {
        bytes[offset] = (byte)(value >> 8);
        bytes[offset + 1] = (byte)value;
    }

    private static void PutU32(Span<byte> bytes, int offset, uint value)
    {
        bytes[offset] = (byte)(value >> 24);
        bytes[offset + 1] = (byte)(value >> 16);
        bytes[offset + 2] = (byte)(value >> 8);
        bytes[offset + 3] = (byte)value;
    }
}
