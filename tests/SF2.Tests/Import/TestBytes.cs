namespace SF2.Tests.Import;

/// <summary>Input bytes written the way the formats are described: hex, or a bit string packed into big-endian words.</summary>
static class TestBytes
{
    /// <summary>Hex digits; spaces and line breaks are ignored.</summary>
    public static byte[] Hex(string hex) =>
        Convert.FromHexString(string.Concat(hex.Where(char.IsAsciiHexDigit)));

    /// <summary>Bits most significant first, zero-padded to whole 16-bit words; spaces are ignored.</summary>
    public static byte[] Bits(string bits)
    {
        string all = bits.Replace(" ", "");
        byte[] bytes = new byte[(all.Length + 15) / 16 * 2];
        for (int i = 0; i < all.Length; i++)
            if (all[i] == '1')
                bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        return bytes;
    }
}
