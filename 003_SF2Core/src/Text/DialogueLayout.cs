using System.Collections.Immutable;
using System.Text;

namespace SF2.Core.Text;

/// <summary>
/// Lays dialogue out the way the game's text window does: a 216×32 window of two 16px text rows,
/// in pixels with the real proportional widths, so it wraps where the game does.
/// </summary>
public static class DialogueLayout
{
	/// <summary>Text starts here (window-local x).</summary>
	public const int StartX = 2;
	/// <summary>A glyph starting past this x goes to the next line.</summary>
	public const int WrapX = StartX * 102;
	/// <summary>Two text rows fit.</summary>
	public const int LineHeight = 16;
	public const int VisibleLines = 2;
	/// <summary>Window width: 27 tiles of 8px.</summary>
	public const int Width = 216;
	/// <summary>Window height for the 2 rows: 4 tiles (32px).</summary>
	public const int Height = LineHeight * 2;
	public const int Delay1Frames = 22;
	public const int Delay3Frames = 120;
	/// <summary>
	/// One frame shorter than Delay3, so 119 frames.
	/// </summary>
	public const int Delay2Frames = Delay3Frames - 1;
	public const int ScrollFrames = 3;
	public const int ClearFrames = 3;
	/// <summary>
	/// Added in GlyphCost, so medium speed costs 1 + 2 = 3 frames per glyph.
	/// </summary>
	public const int GlyphOverheadFrames = 1;
	/// <summary>The palette index the window's background is filled with.</summary>
	public const byte Background = 15;
	public const byte Ink = 1;
	public const int FieldVisibleLines = 3;
	/// <summary>Frames one glyph holds the VM up at a text speed.</summary>
	public static int GlyphCost(int messageSpeed) => GlyphOverheadFrames + GlyphFrames(messageSpeed);

	/// <summary>
	/// Any speed outside 0 to 2, negative included, counts as instant and takes no frames.
	/// </summary>
	public static int GlyphFrames(int messageSpeed) => messageSpeed switch
	{
		0 => 4, // slow
		1 => 2, // medium
		2 => 1, // fast
		_ => 0	// instant
	};
	/// <summary>Run the layout. Returns one page per VM frame, so keep this to the window's worth of text.</summary>
	public static ImmutableArray<DialoguePage> Layout(GameString text, DialogueArguments args, TextSymbolMap map, VariableWidthFont font)
		=> new DialogueWindow(map, font).Append(text, args);

	/// <summary>
	/// Only the last `visible` lines are kept: with 3 lines and 2 visible, the first is dropped.
	/// Each line is copied out, so later additions to the list leave the page unchanged.
	/// </summary>
	internal static DialoguePage Snapshot(List<List<DialogueGlyph>> lines, int visible = VisibleLines)
		=> new(lines.Skip(Math.Max(0, lines.Count - visible)).Select(l => l.ToImmutableArray()).ToArray().ToImmutableArray());

	/// <summary>
	/// The flat text the window places: glyph symbols, '\n' at newlines, names and numbers inlined,
	/// everything else dropped.
	/// </summary>
	public static string Compose(GameString text, DialogueArguments args, TextSymbolMap map)
	{
		var sb = new StringBuilder();
		var names = 0; // next character name
		foreach (var t in text.Tokens)
		{
			switch (t)
			{
				// A symbol with no display character comes out as '?'.
				case GlyphToken g: sb.Append(map.DisplayChar(g.Symbol) ?? '?'); break;
				case ControlToken { Control: TextControl.NewLine }: sb.Append('\n'); break;
				// Formatting with the invariant culture keeps the output the same on every
				// machine.
				case ControlToken { Control: TextControl.Number }: InlineName(args.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
				case ControlToken { Control: TextControl.ContextName }: InlineName(args.Combatant(NextName())); break;
				case RosterNameToken r: InlineName(args.Combatant(r.Index)); break;
				case ControlToken { Control: TextControl.SpellName }: InlineName(args.Spell(NextName())); break;
				case ControlToken { Control: TextControl.ItemName }: InlineName(args.Item(NextName())); break;
				case ControlToken { Control: TextControl.ClassName }: InlineName(args.Class(NextName())); break;
				case ControlToken { Control: TextControl.LeaderName }: InlineName(args.Leader); break;
				default: break; // waits, delays, clears, tile picks
			}
		}
		return sb.ToString();

		void InlineName(string value)
		{
			foreach (var c in value)
			{
				// Only symbols 1 to 80 are placed, so a character mapping outside that range, 0
				// included, is skipped.
				var symbol = map.SymbolFor((byte)c);
				if (symbol < 1 || symbol > 80) continue; // not a glyph
				sb.Append(map.DisplayChar(symbol) ?? '?');
			}
		}

		int NextName()
		{
			// With a Names list, each name token takes the next entry and keeps the last one once
			// the list runs out. Without a list, the first token gets First and every later one
			// gets Second.
			if (args.Names is { Count: > 0 } list) return list[Math.Min(names++, list.Count - 1)];
			return names++ == 0 ? args.First : args.Second;
		}
	}

	/// <summary>
	/// Rasterize a page to one byte per pixel, Width wide and visibleLines×LineHeight high:
	/// <see cref="Ink"/> where a glyph is set, <see cref="Background"/> elsewhere.
	/// </summary>
	public static byte[] Rasterize(DialoguePage page, VariableWidthFont font) =>
		Rasterize(page, font, VisibleLines);
	public static byte[] Rasterize(DialoguePage page, VariableWidthFont font, int visibleLines)
	{
		// Height comes from visibleLines, not Height, so a three-line pane is 48 rows.
		var height = visibleLines * LineHeight;
		var pix = new byte[Width * height];
		Array.Fill(pix, Background);
		for (var r = 0; r < page.Lines.Length; r++)
			foreach (var g in page.Lines[r])
			{
				var glyph = font.Glyph(g.Symbol);
				// a glyph cell is 12×15 pixels
				for (var y = 0; y < 15; y++)
					for (var x = 0; x < 12; x++)
					{
						var px = g.X + x;
						var py = r * LineHeight + y;
						// Pixels past the right edge or below the pane are clipped. py cannot go
						// negative, so it needs no lower check.
						if (glyph.IsSet(x, y) && px >= 0 && px < Width && py < height) pix[py * Width + px] = Ink;
					}
			}

		// With no scroll and no clear, the drawn buffer is already the shown one.
		if (page.ScrollY == 0 && page.ClearRows == 0) return pix;
		// Blank the band the VM cleared this frame (it can wrap), then rotate the buffer by ScrollY.
		for (var r = 0; r < Math.Min(page.ClearRows, height); r++)
			Array.Fill(pix, Background, (((page.ClearFrom + r) % height) + height) % height * Width, Width);
		// Output row r shows buffer row r + ScrollY. In a 32-row pane with ScrollY 8, rows blanked
		// at 0–7 end up at 24–31. The double modulo maps negative offsets back into range, so -8
		// becomes 24.
		var shown = new byte[Width * height];
		for (var r = 0; r < height; r++)
			Array.Copy(pix, (((r + page.ScrollY) % height) + height) % height * Width, shown, r * Width, Width);
		return shown;
	}
}
