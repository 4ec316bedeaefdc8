using System.Collections.Immutable;

namespace SF2.Core.Text;

/// <summary>
/// One window of dialogue: what the VM shows in a frame while the window is on screen. Because
/// every field is immutable, keeping a page is keeping a frame's state.
/// </summary>
public sealed record DialoguePage(
	ImmutableArray<ImmutableArray<DialogueGlyph>> Lines,
	int ScrollY = 0,   // the window pane's scroll in pixel rows, so the tiles can move mid-frame.
	int ClearFrom = 0, // the band the VM blanks this frame: from row ClearFrom
	int ClearRows = 0  //   for ClearRows rows, which can wrap.
);
