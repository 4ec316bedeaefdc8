namespace SF2.Import.Text;

/// <summary>Where a ROM holds the text image and how it draws it</summary>
public static class TextRomLayout
{
    /// <summary>Long cell holding the address of <c>TextBankTable</c></summary>
    public const uint TextBanksPointerCell = 0x28000;

    /// <summary>Long cell holding the address of the font</summary>
    public const uint FontPointerCell = 0x2800C;

    /// <summary>
    /// This is the table itself; the long cell at $28000 holds its address.
    /// </summary>
    public const uint TextBankTable = 0x41FDA;

    /// <summary>Seventeen banks</summary>
    public const int BankCount = 17;

    /// <summary>
    /// A full bank holds 256 strings.
    /// </summary>
    public const int StringsPerFullBank = 256;

    public const uint TreeOffsets = 0x2E196;

    /// <summary>
    /// The offsets take $2E394 - $2E196 = 510 bytes, two per tree for 255 trees. The tree data then
    /// runs 1952 bytes to $2EB34, where FirstBank starts.
    /// </summary>
    public const uint TreeData = 0x2E394;

    /// <summary>Where the encoded text starts</summary>
    public const uint FirstBank = 0x2EB34;

    public const int TreeCount = 255;

    /// <summary>The length of the tree data in bytes</summary>
    public const int TreeDataLength = 1952;

    /// <summary>The ASCII-to-symbol map</summary>
    public const uint AsciiToSymbolMap = 0x666E;

    /// <summary>
    /// The long cell at $2800C holds this address, and each glyph is 32 bytes.
    /// </summary>
    public const uint Font = 0x29002;

    /// <summary>Bytes per glyph</summary>
    public const int FontGlyphSize = 32;
}
