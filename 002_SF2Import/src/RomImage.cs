using System.Buffers.Binary;

namespace SF2.Import;

/// <summary>
/// A read-only ROM image with big-endian address access.
/// </summary>
public sealed class RomImage
{
    /// <summary>
    /// Wraps the caller's array without copying it.
    /// </summary>
    private readonly byte[] _rom;

    public RomImage(byte[] rom) => _rom = rom;

    public int Length => _rom.Length;

    public ReadOnlySpan<byte> Span => _rom;

    /// <summary>
    /// Reading past the end throws, as the indexer and spans do.
    /// </summary>
    public byte U8(uint address) => _rom[(int)address];

    public sbyte S8(uint address) => (sbyte)_rom[(int)address];

    /// <summary>
    /// Big-endian: bytes 0x12 0x34 read as 0x1234.
    /// </summary>
    public ushort U16(uint address) => BinaryPrimitives.ReadUInt16BigEndian(_rom.AsSpan((int)address, 2));

    public uint U32(uint address) => BinaryPrimitives.ReadUInt32BigEndian(_rom.AsSpan((int)address, 4));

    /// <summary>A window of the ROM, without copying.</summary>
    public ReadOnlySpan<byte> Slice(uint address, int length) => _rom.AsSpan((int)address, length);
}
