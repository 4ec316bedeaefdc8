using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Script;
using SF2.Core.Sound;
using SF2.Core.Text;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

// Plays a cutscene's script events one at a time: dialogue windows, portraits,
// typed text, camera moves and entity actions for the host to show.
public sealed class CutscenePlayback(IReadOnlyList<ScriptEvent> events, ICutsceneStage stage, Action<EntityTakenOver>? onTakeOver = null, Action<SoundCommand>? onSound = null, Func<bool>? musicWaiting = null)
{
	private static readonly bool Log = System.Environment.GetEnvironmentVariable("SF2_CUTSCENE_LOG") == "1";
	public const int MapPortraitLoadFrames = 6;
	public const int MapPortraitTailFrames = 3;
	public const int RestFrames = 10;
	public const int HoldMusicFramesCap = 600;
	public const int BlockCopyFrames = 5;
	public const int WindowOpenFramesDefault = 5;
	public const int TypingLeadFramesDefault = 7;
	public const int GlyphOverheadFramesDefault = 1;
	/// <summary>
	/// The events are copied, so Append never changes the caller's list.
	/// </summary>
	private readonly List<ScriptEvent> _events = [.. events];
	private readonly ICutsceneStage _stage = stage;
	private readonly Action<EntityTakenOver>? _onTakeOver = onTakeOver;
	private readonly Action<SoundCommand>? _onSound = onSound;
	private readonly Func<bool>? _musicWaiting = musicWaiting;
	private Action<SoundCommand>? _onMusic;
	private int _ticks;
	private int _settledFrames;
	private bool _keepOpen;
	private DialogueWindow? _window;
	private int _index;
	private Step _step = Step.Next;
	private int _age;
	private int _wait;
	private bool _pressed;
	private bool _bleepNext;
	private bool _directionPressed;
	private int _holdWait;
	// The text line the next typing request prints.
	private int _textLine;
	private IReadOnlyList<int>? _names;
	private uint? _number;
	private ImmutableArray<TypeStep> _typing;
	private int _typingIndex;
	private int _arrowAge;
	private readonly Queue<CutsceneAction> _actions = new();
	public CutscenePlayback(IReadOnlyList<ScriptEvent> events, CutsceneSupport support, Func<BattleState> state, Action<EntityTakenOver>? onTakeOver, Action<SoundCommand>? onSound = null)
		: this(events, new BattleCutsceneStage(support, state), onTakeOver, onSound) { }
	public List<string> NotShown { get; } = [];
	public int Follow { get; private set; } = -1;
	public int Portrait { get; private set; } = -1;
	public int PortraitLead { get; private set; } = 1;

	// Music cues go here when set, else to the sound callback.
	public Action<SoundCommand>? OnMusic { init => _onMusic = value; }
	public int WindowOpenFrames => _stage.WindowOpenFrames;
	public int TypingLeadFrames => _stage.TypingLeadFrames;
	public int GlyphOverheadFrames => _stage.GlyphOverheadFrames;
	public bool Finished { get; private set; }
	/// <summary>
	/// The event index can run past the count, so it is capped.
	/// </summary>
	public int EventsShown => Math.Min(_index, _events.Count);
	public int EventCount => _events.Count;

	// Keeps an open window and portrait up when the events run out.
	public bool HoldWindows { get; set; }

	/// <summary>
	/// Clearing Finished lets a finished playback go on with the appended events from where it
	/// stopped.
	/// </summary>
	public void Append(IReadOnlyList<ScriptEvent> events)
	{
		_events.AddRange(events);
		Finished = false;
	}
	public int Dialogues { get; private set; }
	public int Holds { get; private set; }
	public int HoldFrames { get; private set; }
	public int Windows { get; private set; }
	public int BlockCopies { get; private set; }
	public int Facings { get; private set; }
	public int Moves { get; private set; }
	public int CameraSpeed { get; private set; }
	public bool PortraitUp { get; private set; }
	/// <summary>
	/// Only MapPortraitOpened sets the lead to MapPortraitLoadFrames, and BeginDialogue resets it
	/// to 1, so the lead also marks a map-event portrait.
	/// </summary>
	public bool PortraitOfMapEvent => PortraitLead == MapPortraitLoadFrames;
	public bool PortraitOnRight { get; private set; }
	public bool PortraitMirrored { get; private set; }
	// Starts with a portrait already up.
	public void OpenPortraitAtEntry(int portrait, bool onRight, bool mirrored)
	{
		PortraitUp = true;
		Portrait = portrait;
		PortraitOnRight = onRight;
		PortraitMirrored = mirrored;
	}
	public bool MouthOpen { get; private set; }

	// Whether the dialogue window is up.
	public bool DialogueUp { get; private set; }

	// The page of text the dialogue window shows; null while no window is up.
	public DialoguePage? Page { get; private set; }

	// Whether the playback waits for a button press.
	public bool Waiting { get; private set; }

	// The typing is parked at a button wait, or a hold waits for input.
	public bool AtButtonWait => _step == Step.HoldDialogue || (_step == Step.Typing && _typingIndex >= 0 && _typingIndex < _typing.Length && _typing[_typingIndex].Kind == TypeKind.WaitForButton);

	// How many lines have begun.
	public int TextsBegun { get; private set; }
	// Whether the blinking wait arrow shows.
	public bool Arrow { get; private set; }

	// A sound the host plays: the confirm sound when an arrow wait is passed.
	public Action<int>? OnHostSound { get; set; }

	// Plays the speaker's typing sound for a glyph that bleeps.
	public Action<int>? OnBleep { get; set; }
	public int Bleeps { get; private set; }
	public int Glyphs { get; private set; }
	public bool Typed { get; private set; }
	public ScriptEvent? Current { get; private set; }

	public void Press() => _pressed = true;
	public void PressDirection() => _directionPressed = true;
	public IReadOnlyList<CutsceneAction> Drain()
	{
		// Actions are returned as a copy and the queue is emptied, so each action is drained once.
		var drained = _actions.ToArray();
		_actions.Clear();
		return drained;
	}
	public void Tick(bool settled, bool held, bool current, bool? anyCurrent = null, bool windowsMoving = false)
	{
		if (Finished) return;
		_ticks++;
		// A press queued by Press() counts as the button being down this tick.
		bool current_ = _pressed || current;
		bool currentAny = _pressed || _directionPressed || (anyCurrent ?? current);
		// A queued press counts for exactly one tick, even if Press was called several times.
		_pressed = false;
		_directionPressed = false;
		_held = held; // the downset keys of this tick, for the typing loop
		_age++;
		TickMouth();
		// Window steps wait until the step is two ticks old and the stage has
		// settled for two frames (three with ROM text waits).
		_settledFrames = settled ? _settledFrames + 1 : 0;
		// Each Enter resets the age, so every waiting step gets its own two ticks.
		bool read = _age >= 2 && _settledFrames >= (_stage.RomTextWaits ? 3 : 2);
		if (_bleepNext)
		{
			_bleepNext = false;
			// This is the bleep deferred by Type under ROM text waits, played one tick after its
			// glyph.
			OnBleep?.Invoke(_speechSfx);
		}
		switch (_step)
		{
			case Step.Next:
				Advance();
				break;
			case Step.Pause:
				if (--_wait <= 0) Continue();
				break;
			case Step.ScrollWait:
				if (read) Continue();
				break;
			case Step.TextScrollWait:
				if (read)
				{
					if (Portrait >= 0 && !PortraitUp)
					{
						PortraitUp = true;
						Enter(Step.PortraitSlide);
					}
					else Enter(Step.DialogueScrollWait);
				}
				break;
			case Step.PortraitSlide:
				// The wait for moving windows applies only with ROM text waits.
				if (read && !(_stage.RomTextWaits && windowsMoving)) Enter(Step.DialogueScrollWait);
				break;
			case Step.DialogueScrollWait:
				if (read)
				{
					if (DialogueUp)
					{
						TextsBegun++;
						BeginTyping();
						// With ROM text waits the first step types at once.
						if (_stage.RomTextWaits) Type(button: false, held);
					}
					else
					{
						// The countdown covers the text lead and then the window opening. For
						// example, 3 lead frames and 5 open frames give 8, and the line counts as
						// begun when the countdown reaches 5.
						_wait = WindowOpenFrames + _stage.ScriptTextLeadFrames;
						if (_stage.ScriptTextLeadFrames == 0) TextsBegun++;
						Enter(Step.DialogueHidden);
					}
				}
				break;
			case Step.DialogueHidden:
				// The line counts as begun once the text lead frames have passed.
				if (--_wait == WindowOpenFrames && _stage.ScriptTextLeadFrames > 0) TextsBegun++;
				if (_wait <= 0)
				{
					DialogueUp = true;
					Windows++;
					// The window opens on an empty page.
					Page = new DialoguePage(ImmutableArray<ImmutableArray<DialogueGlyph>>.Empty, 0, 0, 0);
					Enter(Step.DialogueSlide);
				}
				break;
			case Step.DialogueSlide:
				if (read)
				{
					_wait = TypingLeadFrames;
					Enter(Step.TypingLead);
				}
				break;
			case Step.TypingLead:
				if (--_wait <= 0) BeginTyping();
				break;
			case Step.Typing:
				Type(current_, held);
				break;
			case Step.HoldDialogue:
				// Holds while the music is waiting, up to a cap, then waits
				// for any press.
				Waiting = true;
				HoldFrames++;
				// Music holds the dialogue for at most HoldMusicFramesCap counted frames; after
				// that only a press is needed. The count restarts each time HoldDialogue is
				// entered.
				if (_holdWait < HoldMusicFramesCap)
				{
					var musicWaiting = _musicWaiting?.Invoke() == true;
					if (musicWaiting)
					{
						_holdWait++;
						break;
					}
				}
				// A press on the first tick after the hold begins is ignored. Direction presses
				// also pass a hold.
				if (_age > 1 && currentAny)
				{
					Waiting = false;
					Continue();
				}
				break;
			case Step.MapPortraitMove:
				// Every tick the windows move resets the countdown, so the step ends 3 ticks after
				// they stop.
				if (_age < 2 || windowsMoving) { _wait = 3; break; }
				if (--_wait <= 0) Continue();
				break;
			case Step.MapPortraitShut:
				if (_age >= 2 && !windowsMoving) Continue();
				break;
			case Step.MapPortraitClosing:
				if (_age >= 2 && !windowsMoving)
				{
					DialogueUp = false;
					Page = null;
					_window = null;
					Waiting = false;
					Enter(Step.CloseMapWait);
				}
				break;
			case Step.CloseMapWait:
				if (_age >= 2 && !windowsMoving) Continue();
				break;
			case Step.ClosePortrait:
				if ((read && !windowsMoving) || (_stage.RomTextWaits && Portrait < 0))
				{
					DialogueUp = false;
					Page = null;
					_window = null;
					Enter(Step.CloseDialogue);
				}
				break;
			case Step.CloseDialogue:
				if (read && !windowsMoving)
				{
					_wait = RestFrames;
					Enter(Step.Rest);
				}
				break;
			case Step.Rest:
				if (--_wait <= 0) Continue();
				break;
		}
	}
	private void Enter(Step step)
	{
		if (Log) Godot.GD.Print($"CUTSCENELOG tick {_ticks} step {step}");
		_step = step; _age = 0;
		if (step == Step.HoldDialogue) _holdWait = 0;
	}

	private void Continue()
	{
		_step = Step.Next; _age = 0;
		Advance();
	}
	private enum Step
	{
		Next,
		Pause,
		ScrollWait,
		TextScrollWait,
		PortraitSlide,
		DialogueScrollWait,
		DialogueHidden,
		DialogueSlide,
		TypingLead,
		Typing,
		HoldDialogue,
		CloseMapWait,
		MapPortraitMove,
		MapPortraitShut,
		MapPortraitClosing,
		ClosePortrait,
		CloseDialogue,
		Rest,
	}

	// Runs events until one enters a step that takes frames, or the script ends.
	private void Advance()
	{
		// At least one event runs. Events that take no frames run in the same tick.
		do AdvanceOne();
		while (_step == Step.Next && !Finished);
	}
	private void AdvanceOne()
	{
		// The closing steps end in Continue, which lands back here with nothing up, so the second
		// visit finishes.
		if (_index >= _events.Count)
		{
			// At the end an open window or portrait closes first, unless the
			// windows are held.
			if (!(DialogueUp || PortraitUp) || HoldWindows)
			{
				// The camera speed resets to 0 when playback finishes.
				Finished = true; CameraSpeed = 0; return;
			}
			PortraitUp = false;
			Enter(Step.ClosePortrait);
			return;
		}
		var e = _events[_index];
		_index++;
		Current = e;
		if (Log) Godot.GD.Print($"CUTSCENELOG tick {_ticks} event {_index}/{_events.Count}: {e}");
		// If the stage presents the event itself, the switch below is skipped. A positive tick
		// count pauses for that long, and zero or less goes on at once.
		if (_stage.Present(e) is { } ticks)
		{
			if (ticks > 0) { _wait = ticks; Enter(Step.Pause); }
			return;
		}
		switch (e)
		{
			case TextCursorSet cursor:
				_textLine = cursor.Line;
				break;
			case CameraSpeedSet speed:
				CameraSpeed = speed.Speed;
				break;
			case CameraFollowing follow:
				Follow = follow.Entity;
				break;
			case CameraScrolledTo scrolled:
				Follow = -1;
				_actions.Enqueue(new ScrollAction(scrolled.TileX, scrolled.TileY));
				Enter(Step.ScrollWait);
				break;
			case MapBlocksCopied copied:
				_actions.Enqueue(new BlocksCopiedAction(copied.SourceX, copied.SourceY, copied.Width, copied.Height, copied.DestinationX, copied.DestinationY));
				BlockCopies++;
				_wait = BlockCopyFrames;
				Enter(Step.Pause);
				break;
			case EntityFacingSet facing:
				_actions.Enqueue(new FacingAction(facing.Entity, facing.Facing));
				Facings++;
				break;
			case EntityTakenOver takeover:
				_onTakeOver?.Invoke(takeover);
				_actions.Enqueue(new TakeOverAction(takeover.Entity, takeover.Previous));
				break;
			case ScriptPaused pause:
				// A pause of at least one frame.
				_wait = Math.Max(1, pause.Frames);
				Enter(Step.Pause);
				break;
			case SoundCommandPlayed sound:
				_onSound?.Invoke(sound.Sound);
				break;
			case MapMusicCue cue:
				// Cutscene schedulers with their own music state consume the
				// cue directly; the ordinary battle bridge takes the sound path.
				if (_onMusic is not null) _onMusic(cue.Music);
				else _onSound?.Invoke(cue.Music);
				break;
			case DialogueShown shown:
				BeginDialogue(shown.Line, shown.Speaker, shown.Portrait, shown.Names, shown.Number, keepOpen: false);
				break;
			case DialogueShownOpen open:
				BeginDialogue(open.Line, open.Speaker, open.Portrait, open.Names, open.Number, keepOpen: true);
				break;
			case MapEventLine mapLine:
				BeginMapLine(mapLine);
				break;
			case MessageSpeedSet speedSet:
				// MessageSpeed is a HostSettings value, so the clamped speed outlasts this
				// playback. Out-of-range values are pinned to 0 through 3.
				HostSettings.MessageSpeed = Math.Clamp(speedSet.Speed, 0, 3);
				break;
			case MapSpeakerSet speaker:
				// With no portrait named, -1 makes a later MapPortraitOpened do nothing.
				_mapPortrait = speaker.Portrait ?? -1;
				_mapSpeechSfx = speaker.SpeechSfx;
				break;
			case MapPortraitOpened:
				if (_mapPortrait >= 0 && !PortraitUp)
				{
					PortraitUp = true;
					Portrait = _mapPortrait;
					PortraitOnRight = false;
					PortraitMirrored = false;
					PortraitLead = MapPortraitLoadFrames;
					Enter(Step.MapPortraitMove);
				}
				break;
			case MapDialogueClosed:
				if (DialogueUp)
				{
					DialogueUp = false;
					Page = null; _window = null; Waiting = false;
					Enter(Step.CloseMapWait);
				}
				break;
			case MapPortraitClosed:
				if (PortraitUp)
				{
					PortraitUp = false;
					Enter(Step.MapPortraitShut);
				}
				break;
			case DialogueHeld hold:
				// Holds an open dialogue until the music allows and a button
				// is pressed.
				if (DialogueUp) { Holds++; Enter(Step.HoldDialogue); }
				break;
			case PlayerInputWaited hold:
				Holds++;
				Enter(Step.HoldDialogue);
				break;
			case TextAndPortraitHidden:
				if (PortraitUp && PortraitOfMapEvent)
				{
					PortraitUp = false;
					Waiting = false;
					Enter(Step.MapPortraitClosing);
				}
				else if (PortraitUp || DialogueUp)
				{
					PortraitUp = false;
					DialogueUp = false;
					Page = null; _window = null; Waiting = false;
					Enter(Step.CloseMapWait);
				}
				break;
			case EntityActionsRun run:
				_actions.Enqueue(new EntityMovedAction(run.Entity, run.Actions));
				Moves++;
				break;
			case EntityActscriptStarted:
			case EntityAnimationStopped:
			case EntityShivered:
				NotShown.Add(e.GetType().Name);
				break;
			case WarpQueued:
				break;
			case AreaLayerAutoScrolled:
				NotShown.Add(e.GetType().Name);
				break;
			// These events are recorded by type name and skipped; repeats are recorded again.
			case AreaLayerAutoscrollSet or AreaLayerAutoscrollRamped or SpecialSpriteLayerLowered or SpecialSpriteAnimated or ViewPlanePositioned or MapPaletteReplaced or EntityShadowRemoved or EntitySized or PortraitWindowOpened or PortraitEyesClosed:
				NotShown.Add(e.GetType().Name);
				break;
			// An event type not listed here stops playback with an exception.
			default:
				throw new NotSupportedException($"The host does not show the cutscene event {e}.");
		}
	}

	// Starts a dialogue line; `keepOpen` leaves the window up after the line
	// is typed.
	private void BeginDialogue(int line, int? speaker, int portrait, IReadOnlyList<int> names, uint? number, bool keepOpen)
	{
		_textLine = line;
		_names = names;
		_number = number;
		_keepOpen = keepOpen;
		Waiting = false;
		Typed = false;
		// A line without a speaker has no typing sound.
		_speechSfx = (speaker is { } s) ? _stage.SpeechSfxOf(s) : 0;
		// A portrait not yet up takes the speaker's, placed by the portrait bits.
		if (!PortraitUp)
		{
			Portrait = (speaker is { } p) ? _stage.PortraitOf(p) : -1;
			PortraitLead = 1;
			// Bit 0x80 puts the portrait on the right, and bit 0x40 mirrors it. These bits are
			// used only when no portrait is already up.
			PortraitOnRight = (portrait & 0x80) != 0;
			PortraitMirrored = (portrait & 0x40) != 0;
		}
		// With ROM text waits, a speakerless line or a portrait already up
		// skips the portrait slide.
		Enter(_stage.RomTextWaits && (speaker is null || PortraitUp) ? Step.DialogueScrollWait : Step.TextScrollWait);
	}
	private void BeginMapLine(MapEventLine line)
	{
		_textLine = line.Line;
		_names = line.Names;
		_number = line.Number;
		_keepOpen = true;
		_speechSfx = _mapSpeechSfx;
		Waiting = false;
		Typed = false;
		TextsBegun++;
		if (DialogueUp)
		{
			BeginTyping();
			// An open window types the map line at once, using the keys held on the last tick.
			Type(button: false, held: _held);
			return;
		}
		// A window not yet up opens first.
		_wait = WindowOpenFrames;
		Enter(Step.DialogueHidden);
	}
	private void BeginTyping()
	{
		var d = _stage.Arguments(_names, _number);
		// One window is kept while the dialogue stays up, and every close path clears it.
		_window ??= new DialogueWindow(_stage.Text.SymbolMap, _stage.Text.Font, 3);
		_typing = _window.Type(_stage.Text.String(_textLine), d, HostSettings.MessageSpeed);
		// An index of -1 makes the first Type call show step 0 at once, with no wait before it.
		_typingIndex = -1; _wait = 0; Page ??= new DialoguePage([], 0, 0, 0);
		Enter(Step.Typing);
	}

	private void Type(bool button, bool held)
	{
		Waiting = false;
		if (_typingIndex >= 0)
		{
			var wait = _typing[_typingIndex];
			if (wait.Kind == TypeKind.WaitForButton)
			{
				if (!button)
				{
					// A button wait shows a blinking arrow, unless windows are hidden.
					Waiting = true;
					if (wait.Arrow && PadInput.HideWindows)
					{
						Arrow = false;
						_arrowAge = 0;
					}
					else if (wait.Arrow)
					{
						Arrow = BattlesceneWindows.WaitArrowOn(_arrowAge++);
					}
					return;
				}
				if (wait.Arrow)
				{
					Arrow = false;
					// The confirm sound plays only when an arrow wait is passed by a button.
					OnHostSound?.Invoke(67);
				}
			}
			else if (_wait > 0 && !(wait.Kind switch { TypeKind.Glyph => held, TypeKind.WaitForButton => button, _ => false }))
			{
				_wait--; return;
			}
		}
		if (++_typingIndex >= _typing.Length)
		{
			Dialogues++; Typed = false;
			// A kept-open line goes straight on to the next event with the window still up.
			if (_keepOpen) Continue();
			else
			{
				PortraitUp = false;
				// With no portrait to slide away, the window closes at once and the ClosePortrait
				// step is skipped.
				if (_stage.RomTextWaits && Portrait < 0)
				{
					DialogueUp = false;
					Page = null; _window = null;
					Enter(Step.CloseDialogue);
				}
				else Enter(Step.ClosePortrait);
			}
			return;
		}
		var step = _typing[_typingIndex];
		Page = step.Page;
		if (step.Kind == TypeKind.Glyph) Glyphs++;
		// A glyph that bleeps counts and plays the speaker's sound; with ROM
		// text waits it plays on the next tick.
		if (step.Kind == TypeKind.Glyph && Typewriter.Bleeps(step) && (_speechSfx != 0 || _stage.RomTextWaits))
		{
			Bleeps++;
			if (_stage.RomTextWaits) _bleepNext = true;
			else OnBleep?.Invoke(_speechSfx);
		}
		if (step.Kind == TypeKind.WaitForButton && step.Arrow)
		{
			_arrowAge = 0;
			Arrow = BattlesceneWindows.WaitArrowOn(_arrowAge++);
		}
		// A step set here with wait w stays on screen for w + 1 ticks, so a glyph lasts Frames +
		// GlyphOverheadFrames ticks and other steps Frames ticks. For example, a glyph of 2 frames
		// with an overhead of 1 gets wait 2 and shows for 3 ticks.
		_wait = step.Kind == TypeKind.WaitForButton ? 0 : System.Math.Max(0, step.Frames - 1 + (step.Kind == TypeKind.Glyph ? GlyphOverheadFrames : 0));
		// Typed is true only while the current step stops for input.
		Typed = step.Kind is TypeKind.WaitForButton;
	}
	private void TickMouth()
	{
		if (!PortraitUp)
		{
			MouthOpen = false; _mouth = 6;
			return;
		}
		// The mouth only flaps while the next glyph is really coming.
		bool speaking = _step == Step.Typing && !Waiting && !((_typingIndex >= 0 && _typingIndex < _typing.Length) && _typing[_typingIndex].Kind is TypeKind.WaitForButton);
		if (!speaking)
		{
			// Between words an open mouth closes and rests a little while.
			if (_mouth <= RestFrames - 5) { MouthOpen = false; _mouth = RestFrames + _mouthRandom.Next(5); }
			return;
		}
		// The mouth opens at five and closes when the count runs out.
		if (--_mouth == RestFrames - 5) MouthOpen = true;
		if (_mouth <= 0) { MouthOpen = false; _mouth = RestFrames + _mouthRandom.Next(5); }
	}
	/// <summary>
	/// A fixed seed makes the mouth timing repeat the same way on every run.
	/// </summary>
	private readonly Random _mouthRandom = new(unchecked((int)0x5F3));

	// The current line's typing sound, and the map speaker's.
	private int _speechSfx;
	private int _mapSpeechSfx;
	private bool _held;

	// The map speaker's portrait: -1 until a map speaker names one.
	private int _mouth = 6;
	private int _mapPortrait = -1;
}
