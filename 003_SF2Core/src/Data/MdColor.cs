namespace SF2.Core.Data;

/// <summary>
/// A colour word in the Mega Drive's 9-bit format, <c>$0BGR</c>: three nybbles of 3-bit
/// components, so each holds 0-7, and only bits 1-3, 5-7 and 9-11 are real.
/// </summary>
/// <remarks>
/// The splash animation fades by changing one component at a time: <c>AddStep</c> takes a
/// step from a word, so the value of a word written twice depends on what it read in
/// between, and the fade is not a start colour and an end colour. Palettes go 9-bit ->
/// 24-bit -> a display 16-bit format, and are only ever kept in the first one.
/// </remarks>
public readonly record struct MdColor
{
	/// <summary>The only bits a colour word may have set.</summary>
	public const ushort ValidMask = 0x0EEE;

	public MdColor(ushort word)
	{
		// Bit 0 of any nybble, or any bit above 11, is rejected. For example, 0x0001 throws.
		if ((word & ~ValidMask) != 0)
			throw new ArgumentOutOfRangeException(nameof(word), $"${word:X4} is not a 9-bit Mega Drive colour (only bits in $0EEE may be set).");

		Word = word;
	}

	public ushort Word { get; }

	/// <summary>Red, 0-7, from bits 1-3.</summary>
	public int Red => (Word >> 1) & 0x7;

	/// <summary>Green, 0-7, from bits 5-7.</summary>
	public int Green => (Word >> 5) & 0x7;

	/// <summary>Blue, 0-7, from bits 9-11.</summary>
	public int Blue => (Word >> 9) & 0x7;

	/// <summary>One 3-bit level out to one byte, 7 giving full intensity.</summary>
	static byte Scale(int level) => (byte)(level * 0xFF / 7);

	/// <summary>
	/// Scaling uses integer division, so 3 maps to 109 and 7 to 255. For example, 0x0E0E gives
	/// (255,0,255).
	/// </summary>
	public (byte R, byte G, byte B) ToRgb8() => (Scale(Red), Scale(Green), Scale(Blue));
}
