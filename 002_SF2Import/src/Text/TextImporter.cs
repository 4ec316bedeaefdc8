/*
 * Decodes every text string in the ROM, bank by bank. The importer reads the Huffman trees, symbol
 * map and bank address table first. It then walks each bank's length-prefixed strings through
 * HuffmanDecoder and TextSymbols.ReadTokens, numbering strings globally and recording each
 * string's address, length and decoder bytes as provenance. All strings, the symbol map and the
 * imported font form the TextData, returned with the provenance and bank addresses.
 */
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Text;
using SF2.Import.Script;

namespace SF2.Import.Text;

/// <summary>
/// Reads every text bank. Each bank is 256 Huffman records running to the byte where the next
/// bank's Huffman stream begins.
/// </summary>
public static class TextImporter
{
    public static TextImport Import(RomImage rom)
    {
        HuffmanTrees trees = HuffmanTrees.Read(rom);
        TextSymbolMap map = ReadSymbolMap(rom);
        uint[] bankAddresses = ReadBankAddresses(rom);

        var strings = System.Collections.Immutable.ImmutableArray.CreateBuilder<GameString>();
        var provenance = System.Collections.Immutable.ImmutableArray.CreateBuilder<StringProvenance>();

        for (int bank = 0; bank < bankAddresses.Length; bank++)
        {
            uint bankStart = bankAddresses[bank];
            // The last bank runs up to the bank pointer table itself, whose address
            // ReadBankAddresses pins to this same value.
            uint bankEnd = bank + 1 < bankAddresses.Length ? bankAddresses[bank + 1] : 0x41FDA;
            uint cursor = bankStart;

            int index = 0;
            // A string is one length byte and that many bytes of encoded symbols; the bank's strings
            // stop once fewer than two bytes are left before its end.
            while (index < TextRomLayout.StringsPerFullBank && cursor + 2 <= bankEnd)
            {
                int length = rom.U8(cursor);
                // A zero length or a string crossing the bank end stops the import.
                if (length == 0 || cursor + 1 + length > bankEnd)
                    throw new InvalidDataException($"Text bank {bank}: string {index} at ${cursor:X} has length {length}, which does not fit the bank.");

                byte[] encoded = rom.Slice(cursor + 1, length).ToArray();
                var decoder = new HuffmanDecoder(trees, encoded);
                var tokens = TextSymbols.ReadTokens(decoder.Next);

                // Bank 2, index 5 gets id 2 × StringsPerFullBank + 5. Ids are contiguous because
                // the check below fills every bank except the last.
                int global = bank * TextRomLayout.StringsPerFullBank + index;
                strings.Add(new GameString(global, tokens.ToArray().ToImmutableArray()));
                provenance.Add(new StringProvenance(global, cursor, length,decoder.BytesLoaded));

                cursor += (uint)(1 + length);
                index++;
            }

            // Allows at most one unused byte before the bank end. A full bank followed by more
            // data fails here.
            if (cursor > bankEnd || bankEnd - cursor > 1)
                throw new InvalidDataException(
                    $"Text bank {bank}: strings end at ${cursor:X} but the bank ends at ${bankEnd:X}.");
            // Only the last bank may hold fewer strings, which keeps the global ids free of gaps.
            if (bank + 1 < bankAddresses.Length && index != TextRomLayout.StringsPerFullBank)
                throw new InvalidDataException(
                    $"Text bank {bank} holds {index} strings; only the last bank may hold fewer than {TextRomLayout.StringsPerFullBank}.");
        }

        var data = new TextData(strings.ToImmutable(), map, FontImporter.Import(rom));
        return new TextImport(
            data,
            provenance.ToImmutable(),
            System.Collections.Immutable.ImmutableArray.CreateRange(bankAddresses));
    }

    /// <summary>The 17 bank addresses, checked against the table's own structure.</summary>
    private static uint[] ReadBankAddresses(RomImage rom)
    {
        // The pointer stored at 0x28000 must equal the table address, which is also used as the
        // last bank's end.
        uint bankListAddress = rom.U32(0x28000);
        if (bankListAddress != 0x41FDA)
            throw new InvalidDataException($"p_pt_TextBanks holds ${bankListAddress:X}, expected $41FDA.");

        // The table holds 17 consecutive 32-bit bank addresses.
        var addresses = new uint[17];
        for (int i = 0; i < addresses.Length; i++)
            addresses[i] = rom.U32(bankListAddress + (uint)(4 * i));

        if (addresses[0] != 0x2EB34)
            throw new InvalidDataException($"Text bank 0 is at ${addresses[0]:X}, expected $2EB34.");
        int lastBank = addresses.Length - 1;
        // Strictly increasing addresses guarantee each bank in Import has a non-empty range.
        for (int i = 1; i < addresses.Length; i++)
        {
            if (addresses[i] <= addresses[i - 1])
                throw new InvalidDataException($"Text bank {i} (${addresses[i]:X}) does not follow bank {i - 1}.");
        }

        // The last bank must start below the pointer table so that its range is non-empty.
        if (addresses[lastBank] >= 0x41FDA)
            throw new InvalidDataException("The last text bank overlaps pt_TextBanks.");
        return addresses;
    }

    /// <summary>
    /// The Huffman-code → tile-index table: byte N holds the font tile the game draws for symbol N.
    /// </summary>
    public static TextSymbolMap ReadSymbolMap(RomImage rom)
        => new(rom.Slice(0x666E, 256));
}
