using System.Collections.Immutable;

namespace SF2.Core.Text;

/// <summary>
/// One dialogue window's text state. <see cref="Append"/> lays a string out and returns one <see cref="DialoguePage"/>
/// per VM frame; the same instance carries on into the next string the way the VM's text layer does.
/// <c>Type</c> lays it out step by step, with the frames each step takes.
/// </summary>
public sealed class DialogueWindow
{
	private readonly TextSymbolMap map;
	private readonly VariableWidthFont font;
	private readonly int visibleLines;
	/// <summary>
	/// The last entry is always the line being written. The list keeps growing past visibleLines on
	/// each scroll, and snapshots show only the tail.
	/// </summary>
	private List<List<DialogueGlyph>> lines;
	private int x = DialogueLayout.StartX;
	/// <summary>Scrolls shown so far, mod the window (reset by a clear).</summary>
	private int scrolls;

	public DialogueWindow(TextSymbolMap map, VariableWidthFont font, int visibleLines = DialogueLayout.VisibleLines)
	{
		(this.map, this.font, this.visibleLines) = (map, font, visibleLines);
		// Starting with one empty line means lines[^1] always exists.
		lines = [new()];
	}

	/// <summary>Everything drawn so far.</summary>
	public DialoguePage Current => DialogueLayout.Snapshot(lines, visibleLines);

	/// <summary>
	/// With no step list, only pages are produced.
	/// </summary>
	public ImmutableArray<DialoguePage> Append(GameString text, DialogueArguments args) => Process(text, args, null, 0);

	/// <summary>
	/// Lay a string out as steps: one per glyph the VM draws (the speech bleep lands on these
	/// ticks), waits, delays, the scroll at a wrap, and the clear. <paramref name="messageSpeed"/> is the text-speed option (<see cref="DialogueLayout.GlyphFrames"/>).
	/// </summary>
	public ImmutableArray<TypeStep> Type(GameString text, DialogueArguments args, int messageSpeed)
	{
		var steps = new List<TypeStep>();
		Process(text, args, steps, messageSpeed);
		return [.. steps];
	}

	private ImmutableArray<DialoguePage> Process(GameString text, DialogueArguments args, List<TypeStep>? steps, int messageSpeed)
	{
		// Pages are compared against the window as it stood before this string, so an unchanged
		// first page is not repeated.
		var first = Current;
		var pages = new List<DialoguePage>();
		var regularTile = false;
		var names = 0; // next character name
		// The pane is 32 pixel rows at two lines.
		var clearRows = visibleLines * DialogueLayout.LineHeight; // the pane's pixel rows
		foreach (var t in text.Tokens)
		{
			switch (t)
			{
				case GlyphToken g: Glyph(g.Symbol, args); break;
				case ControlToken { Control: TextControl.RegularTile }: regularTile = true; break;
				case ControlToken { Control: TextControl.NewLine }: Wrap(); break;
				case ControlToken { Control: TextControl.Number }: Text(args.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), args); break;
				case ControlToken { Control: TextControl.ContextName }: Text(args.Combatant(NextName()), args); break;
				case RosterNameToken r: Text(args.Combatant(r.Index), args); break;
				case ControlToken { Control: TextControl.SpellName }: Text(args.Spell(NextName()), args); break;
				case ControlToken { Control: TextControl.ItemName }: Text(args.Item(NextName()), args); break;
				case ControlToken { Control: TextControl.ClassName }: Text(args.Class(NextName()), args); break;
				case ControlToken { Control: TextControl.LeaderName }: Text(args.Leader, args); break;
				case ControlToken { Control: TextControl.Clear }: Clear(); break;
				case ControlToken { Control: TextControl.Delay1 }: Slice(DialogueLayout.Delay1Frames, TypeKind.Delay, false, 0); break;
				case ControlToken { Control: TextControl.Delay3 }: Slice(DialogueLayout.Delay3Frames, TypeKind.Delay, false, 0); break;
				// fixed length at any text speed
				case ControlToken { Control: TextControl.Delay2 }: Slice(DialogueLayout.Delay2Frames, TypeKind.FixedDelay, false, 0); break;
				// waits for a button press; Wait2 shows the arrow
				case ControlToken { Control: TextControl.Wait1 }: Slice(0, TypeKind.WaitForButton, false, 0); break;
				case ControlToken { Control: TextControl.Wait2 }: Slice(0, TypeKind.WaitForButton, true, 0); break;
				// Any other control is ignored; a token of an unhandled type throws.
				case ControlToken: break;
				default: throw new NotSupportedException($"The dialogue layout does not handle the token {t}.");
			}
		}

		// This guarantees pages holds at least one entry, so pages[^1] below always exists.
		FlushPage(); // the last page
		// Keep only pages whose lines changed from the previous one
		var distinct = new List<DialoguePage>();
		var previous = first;
		foreach (var page in pages)
		{
			if (!SamePage(page, previous)) distinct.Add(page);
			previous = page;
		}
		// If nothing changed, the last page is returned anyway, so the result is never empty.
		return distinct.Count > 0 ? distinct.ToImmutableArray() : [pages[^1]];

		static bool SamePage(DialoguePage a, DialoguePage b) =>
			a.Lines.Length == b.Lines.Length
			&& a.Lines.Zip(b.Lines).All(p => p.First.AsSpan().SequenceEqual(p.Second.AsSpan()));

		void FlushPage()
		{
			pages.Add(DialogueLayout.Snapshot(lines, visibleLines));
		}

		// a step showing the current lines for the given frames
		void Slice(int frames, TypeKind kind, bool arrow, byte symbol)
		{
			steps?.Add(new TypeStep(DialogueLayout.Snapshot(lines, visibleLines), frames, kind, arrow, symbol));
		}

		// Start a new line; once the window is full, the VM scrolls it up by 8px and blanks the band the scroll left
		void Wrap()
		{
			// Until the window is full, a new line needs no scroll and no page.
			if (lines.Count < visibleLines)
			{
				lines.Add([]);
				x = DialogueLayout.StartX;
				return;
			}

			// Records the full window as it was before the scroll.
			FlushPage();
			var shown = DialogueLayout.Snapshot(lines, visibleLines);
			steps?.Add(new TypeStep(shown, 1, TypeKind.Scroll, false, 0));
			// Rasterize blanks rows 0–7 and then rotates by 8, so the cleared band shows at the
			// bottom.
			steps?.Add(new TypeStep(shown with { ScrollY = 8, ClearRows = 8 }, 1, TypeKind.Scroll, false, 0));
			lines.Add([]);
			x = DialogueLayout.StartX;
			// Tracks, in lines, how far the pane's rows are rotated.
			scrolls = (scrolls + 1) % visibleLines;
			Slice(1, TypeKind.Scroll, false, 0);
		}

		// Blank the window and start over at the top
		void Clear()
		{
			FlushPage();
			var shown = DialogueLayout.Snapshot(lines, visibleLines);
			steps?.Add(new TypeStep(shown, 1, TypeKind.Scroll, false, 0));
			// With two lines, no scrolls gives 32 % 32 = 0 and one scroll gives (32 - 16) % 32 =
			// 16.
			var clearFrom = (clearRows - scrolls * DialogueLayout.LineHeight) % clearRows;
			steps?.Add(new TypeStep(shown with { ClearFrom = clearFrom, ClearRows = 24 }, 1, TypeKind.Scroll, false, 0));
			lines = [new()];
			x = DialogueLayout.StartX;
			scrolls = 0;
			Slice(1, TypeKind.Scroll, false, 0);
		}

		void Glyph(byte symbol, DialogueArguments args)
		{
			if (!regularTile)
			{
				// This happens at most once per string, and a RegularTile control before the first
				// glyph skips it.
				regularTile = true; // a glyph not at the line start goes to a new line
				if (x != DialogueLayout.StartX) x = DialogueLayout.WrapX + 1;
			}

			// The test uses x before the glyph, so a glyph starting exactly at WrapX stays on the
			// line and may reach past it.
			if (x > DialogueLayout.WrapX) Wrap();

			lines[^1].Add(new DialogueGlyph(symbol, x));
			x += font.Glyph(symbol).Advance;

			// one step per glyph, held for the text speed
			Slice(DialogueLayout.GlyphFrames(messageSpeed), TypeKind.Glyph, false, symbol);
		}

		void Text(string value, DialogueArguments args)
		{
			foreach (var c in value)
			{
				var symbol = map.SymbolFor((byte)c);
				// Uses the same 1 to 80 filter as Compose, so the flat text matches what is
				// placed.
				if (symbol < 1 || symbol > 80) continue;
				Glyph(symbol, args);
			}
		}

		int NextName()
		{
			// Uses the same rule as in Compose, with the counter restarting for every string.
			if (args.Names is { Count: > 0 } list) return list[Math.Min(names++, list.Count - 1)];
			return names++ == 0 ? args.First : args.Second;
		}
	}
}
