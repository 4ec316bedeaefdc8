using System.Collections.Immutable;

namespace SF2.Import.Text;

/// <summary>Where an imported string came from. Diagnostic only.</summary>
/// <param name="RomOffset">The <c>Str</c> entry the decoder starts from.</param>
/// <param name="BytesLoaded">Bytes consumed reaching the terminator.</param>
public sealed record StringProvenance(int Index, uint RomOffset, int Length, int BytesLoaded);
