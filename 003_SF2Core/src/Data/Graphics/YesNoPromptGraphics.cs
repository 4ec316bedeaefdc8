using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Graphics for the shared two-option prompt: repeat a battle or start a new one, continue
/// or save, resume or retreat. One window and one label layout, so one treatment fits
/// every caller. <c>RedrawContinueSavePrompt</c>, <c>RedrawLoadPrompt</c>, the resume /
/// retreat question: all the same window. The two settings sub-menus with this shape
/// (digging, talking) are <see cref="BattlefieldSettingsGraphics"/>, separate draws from a
/// different rom. Startup's new-or-continue prompt uses an open-ended box, which
/// <see cref="TitleScreenGraphics"/> owns.
/// </summary>
public sealed record YesNoPromptGraphics(ImmutableArray<MapTile> Window, TileSet Faces)
{
	public const int Width = 14; // Tiles.
	public const int Height = 3;
	public const int X = 12;     // Cells.
	public const int Y = 17;

	/// <summary>
	/// The nine face tiles start at 1472, so they run from 1472 to 1480. That is the same first
	/// tile as the settings highlight art.
	/// </summary>
	public const int FaceTiles = 9;
	public const int FirstFaceTile = 1472;

	public const int LabelX = 10;
	public const int LabelY = 1;
}
