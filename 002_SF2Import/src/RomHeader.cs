using System.Text;

namespace SF2.Import;

/// <summary>
/// The ROM's own header title and serial — how a supported image is identified.
/// </summary>
public static class RomHeader
{
    public const int TitleOffset = 0x120;
    public const int TitleLength = 48;
    public const int OverseasTitleOffset = 0x150;
    public const int SerialOffset = 0x180;
    public const int SerialLength = 14;

    /// <summary>
    /// Ends where the serial ends, at 0x180 + 14 = 0x18E, the fewest bytes IsSupportedRom reads.
    /// </summary>
    public const int Length = 0x180 + 14;

    public const string Title = "SHINING FORCE 2";
    public const string Serial = "GM MK-1315 -00";

    public static bool IsSupportedRom(string path)
    {
        using FileStream stream = File.OpenRead(path);
        Span<byte> head = stackalloc byte[Length];
        // A file shorter than Length gives false rather than an exception, since ReadAtLeast is
        // told not to throw.
        return stream.ReadAtLeast(head, Length, false) == Length && IsSupportedRom(head);
    }

    /// <summary>
    /// The domestic title field is not checked, so stamping it does not change this result.
    /// </summary>
    public static bool IsSupportedRom(ReadOnlySpan<byte> rom)
        => rom.Length >= Length
            && ReadField(rom, OverseasTitleOffset, TitleLength) == Title
            && ReadField(rom, SerialOffset, SerialLength) == Serial;

    /// <summary>
    /// Returns a copy of the image with the release title written into the
    /// domestic title field. An image too short to hold that field is
    /// copied unchanged.
    /// </summary>
    public static byte[] WithReleaseTitle(ReadOnlySpan<byte> rom)
    {
        byte[] result = rom.ToArray();
        // The domestic field runs 0x120 + 48 = 0x150, so a shorter image cannot hold it.
        if (result.Length < OverseasTitleOffset) return result;
        Encoding.ASCII.GetBytes(Title.PadRight(TitleLength)).CopyTo(result, TitleOffset);
        return result;
    }

    private static string ReadField(ReadOnlySpan<byte> rom, int offset, int length)
    {
        ReadOnlySpan<byte> field = rom.Slice(offset, length);
        int end = field.IndexOf((byte)0);
        if (end < 0) end = field.Length;
        // Cut at the first zero byte and trailing spaces, so a space-padded field equals Title.
        return Encoding.ASCII.GetString(field[..end]).TrimEnd(' ');
    }
}
