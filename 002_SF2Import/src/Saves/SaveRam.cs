using System;
using SF2.Core.Game;

namespace SF2.Import.Saves;

/// <summary>
/// The cartridge's SRAM image: a check string, one flags byte marking the
/// used slots and a completed game, and two save slots stored on every
/// second byte, each with a byte-sum checksum.
/// </summary>
public static class SaveRam
{
    /// <summary>
    /// Each 4,016-byte block spans 8,032 SRAM bytes at stride 2, so slot 0 runs from 177 to 8207,
    /// just before the check string at 8209.
    /// </summary>
    public const int Save1Data = 177;
    public const int Save2Data = 8251;
    public const int SlotStride = 2;

    public const int CheckStringOffset = 8209;
    public const string CheckString = "Belrilio New Supra";
    /// <summary>
    /// The check string's 18 characters, also at stride 2, end at 8243, before this flags byte.
    /// </summary>
    public const int FlagsOffset = 8245;

    public const int Save1Checksum = 8247;
    public const int Save2Checksum = 8249;
    public const int SlotUsedBit = 0;
    public const int GameCompletedBit = 7;

    public static int DataOffset(int slot) => slot switch
    {
        0 => Save1Data,
        1 => Save2Data,
        _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "the cartridge has two save slots"),
    };

    public static int ChecksumOffset(int slot) => slot switch
    {
        0 => Save1Checksum,
        1 => Save2Checksum,
        _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "the cartridge has two save slots"),
    };

    /// <summary>
    /// The SRAM offset of a block byte: the slot's data start plus every
    /// second byte.
    /// </summary>
    public static int StoredOffset(int slot, int index) => DataOffset(slot) + 2 * index;

    /// <summary>
    /// Slot 0 uses bit 0 and slot 1 bit 1; slot is not range-checked here.
    /// </summary>
    public static bool IsUsed(ReadOnlySpan<byte> sram, int slot) =>
        (sram[FlagsOffset] & (1 << slot)) != 0;

    /// <summary>Bit 7 of the flags byte marks a completed game.</summary>
    public static bool IsGameCompleted(ReadOnlySpan<byte> sram) =>
        (sram[FlagsOffset] & (1 << GameCompletedBit)) != 0;

    public static string ReadCheckString(ReadOnlySpan<byte> sram)
    {
        char[] result = new char[CheckString.Length];
        for (int i = 0; i < result.Length; i++)
            result[i] = (char)sram[CheckStringOffset + 2 * i];
        return new string(result);
    }

    /// <summary>The sum of the slot's 4,016 block bytes, mod 256.</summary>
    public static byte Checksum(ReadOnlySpan<byte> sram, int slot)
    {
        // Byte addition wraps, giving the sum mod 256 that WriteSlot stores.
        byte sum = 0;
        for (int i = 0; i < SavedBlock.Size; i++)
            sum += sram[StoredOffset(slot, i)];
        return sum;
    }

    public static GameState ReadSlot(ReadOnlySpan<byte> sram, int slot)
    {
        // Neither the used bit nor the checksum is checked here.
        byte[] block = new byte[SavedBlock.Size];
        for (int offset = 0; offset < block.Length; offset++)
            block[offset] = sram[StoredOffset(slot, offset)];
        return SavedBlock.Read(block);
    }

    public static byte[] WriteSlot(ReadOnlySpan<byte> sram, int slot, GameState state)
    {
        // Works on a copy, so the caller must store the returned image. Every byte outside the
        // slot's stored bytes, its checksum and the flags byte keeps its value.
        byte[] image = sram.ToArray();
        byte[] block = new byte[SavedBlock.Size];
        SavedBlock.Write(block, state);
        byte sum = 0;
        for (int offset = 0; offset < block.Length; offset++)
        {
            image[StoredOffset(slot, offset)] = block[offset];
            sum += block[offset];
        }

        image[ChecksumOffset(slot)] = sum;
        // Marks the slot used; the completed-game bit and the other slot's bit stay as they were.
        image[FlagsOffset] = (byte)(image[FlagsOffset] | (1 << slot));
        return image;
    }
}
