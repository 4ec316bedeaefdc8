using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// The table the palette fade walks through.
/// </summary>
public static class FadeTableImporter
{
    public const uint Address = 0xB1E;
    /// <summary>
    /// 120 bytes, copied out of the image as they stand.
    /// </summary>
    public const int Length = 0x78;

    public static FadeTable Import(RomImage rom) =>
        new(ImmutableArray.Create(rom.Slice(Address, Length).ToArray()));
}
