using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Graphics for the set-name screen, in four patches: the window that holds the alphabet,
/// the window that holds the name being entered, the character-select highlight box, and
/// the caret behind the name.
/// </summary>
public sealed record NameScreenGraphics(
	ImmutableArray<MapTile> AlphabetWindow,
	ImmutableArray<MapTile> EntryWindow,
	TileSet HighlightTiles)
{
	/// <summary>The alphabet window: 28x7 tiles, drawn at cell (2,2).</summary>
	public const int AlphabetWidth  = 28;
	/// <inheritdoc cref="AlphabetWidth"/>
	public const int AlphabetHeight = 7;

	/// <summary>The entry window: 9x3 tiles.</summary>
	public const int EntryWidth  = 9;
	/// <inheritdoc cref="EntryWidth"/>
	public const int EntryHeight = 3;

	/// <summary>The first character shows at cell (10,2).</summary>
	public const int NameCell   = 10;
	/// <summary>Seven slots for a name; <c>'.'</c> fills the rest.</summary>
	public const int NameLength = 7;

	/// <summary>Delete sits at column 19, End at 23, on the last alphabet row.</summary>
	public const int DeleteColumn = 19; // Pixels 152-167 from the window's top left, minus the 8-pixel border.
	/// <inheritdoc cref="DeleteColumn"/>
	public const int EndColumn    = 23; // 184-199.

	/// <summary>The action keys sit on the window's bottom border, row 4 in cells.</summary>
	public const int ActionRow = 4;
	/// <summary>The first column that counts as Delete.</summary>
	public const int ActionDeleteFloor = 17; // 136.
	/// <summary>The first column that counts as End.</summary>
	public const int ActionSkipTo      = 23; // 184.

	/// <summary>
	/// Tiles 3-7: the spinning marker above the character being entered, shown at pixel
	/// (88,73) and cycled every eight vint-ticks.
	/// </summary>
	public const int CaretFirstTile = 3;
	/// <inheritdoc cref="CaretFirstTile"/>
	public const int CaretX = 88;
	/// <inheritdoc cref="CaretFirstTile"/>
	public const int CaretY = 73;

	/// <summary>
	/// The highlight covers tiles 8-11: a 2x2 box for a letter, two cells wide for a
	/// window button and four plus for the End key.
	/// </summary>
	public const int HighlightBoxFirstTile = 8;
	/// <inheritdoc cref="HighlightBoxFirstTile"/>
	public const int HighlightBoxColumns   = 2;
	/// <inheritdoc cref="HighlightBoxFirstTile"/>
	public const int HighlightBoxRows      = 2;

	/// <inheritdoc cref="HighlightBoxFirstTile"/>
	public const int HighlightX = 20;
	/// <inheritdoc cref="HighlightBoxFirstTile"/>
	public const int HighlightY = 92;

	/// <summary>Wide enough for END and its right border.</summary>
	public const int HighlightWideFirstTile = 0;
	/// <inheritdoc cref="HighlightBoxFirstTile"/>
	public const int HighlightWideColumns   = 4;
	/// <inheritdoc cref="HighlightBoxFirstTile"/>
	public const int HighlightWideRows      = 2;

	/// <summary>The caret and the highlight blink in step, on a 20-tick cycle.</summary>
	public const int BlinkLength     = 20;
	/// <summary>The counter counts 20 down to zero and shows when it is under 7.</summary>
	public const int BlinkVisibleFrom = 7;
}
