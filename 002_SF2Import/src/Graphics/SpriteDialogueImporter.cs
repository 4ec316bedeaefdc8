using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads <c>table_MapspriteDialogueProperties</c>, which turns a map sprite's
/// specification into what it says when the player reads it.
/// </summary>
/// <remarks>
/// Four bytes per entry, terminated by a word of <c>$FFFF</c>.
/// </remarks>
public static class SpriteDialogueImporter
{
    /// <summary>Where the table starts.</summary>
    public const uint Table = 0x04567A;

    /// <summary>Bytes per entry.</summary>
    private const int EntrySize = 4;

    /// <summary>
    /// Longest table accepted.
    /// </summary>
    private const int MaxEntries = 256;

    /// <summary>Imports the table through its terminator.</summary>
    public static SpriteDialogueTable Import(RomImage rom)
    {
        // No capacity is given because the count is known only at the terminator, hence
        // ToImmutable rather than MoveToImmutable.
        var entries = ImmutableArray.CreateBuilder<SpriteDialogueEntry>();

        // Only the first word of an entry is tested for $FFFF, so a table starting with $FFFF
        // yields no entries.
        for (uint address = Table; rom.U16(address) != 0xFFFF; address += EntrySize)
        {
            //
            // Bounds the loop on a table that forgot its terminator, which would
            // otherwise run off the end of the image.
            //
            if (entries.Count == MaxEntries)
                throw new InvalidDataException("table_MapspriteDialogueProperties is not terminated.");

            // Byte 1 is signed and bytes 0 and 2 are unsigned. Byte 3 is skipped.
            entries.Add(new SpriteDialogueEntry(rom.U8(address), rom.S8(address + 1), rom.U8(address + 2)));
        }

        return new SpriteDialogueTable(entries.ToImmutable());
    }
}
