namespace SF2.Host.Marathon;

using Godot;
using SF2.Core.Data.Graphics;
using System;
using System.Collections.Generic;
using SF2.Core.Data;

// the marathon's ending fade (Game.GotoEnding_2: GoSub ThreeSecondFade, a black
// screen, ClearDisp, BlankPage + StopCD): the same foot-first SetGradient steps
// the battle screens draw (SF2.Host.Battle.Fade), but a full-screen black curtain,
// clocked by the game frames that drive the story, not by the battle screens'
// animation frames. A step is held for exactly three frames, and a new wait is
// seeded only after that interval has passed, so a step beginning on frame n is
// drawn on frames n+1..n+3 at the earliest.
public sealed partial class EndFade : CanvasLayer
{
    const int OutToBlack = 2;
    const int InFromBlack = 1;
    public const int Black = 7;

    // FADETRACE: the event and the (black) level only.
    static readonly bool Trace =
        System.Environment.GetEnvironmentVariable("SF2_FADE_TRACE") == "1";
    // clock tick of the most recent event (a fade step is exactly three game
    // frames, so a phase boundary is always a frame boundary)
    static long Clock => GameClock.Current?.Frame ?? -1;

    readonly FadeTable _table;
    readonly ColorRect _rect = new()
    {
        Color = new Color(0, 0, 0, 0), Visible = false,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    IReadOnlyList<int>? _steps;
    int _next, _hold, _stepFrames;
    long _beginFrame;
    bool _started, _inFromBlack, _onBlack;
    int _setting, _level, _drawn;

    public EndFade(FadeTable table)
    {
        _table = table;
        Layer = 100; // above world, dialog box and the fight's own sprite layers
    }

    public override void _Ready()
    {
        _rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_rect);
    }

    public bool Active => _started;

    public bool Drawn => _rect.Visible;

    public int Frames => _drawn;

    public int Level => _level;

    public long BlackFrame { get; private set; }

    public long ClearFrame { get; private set; }

    // GotoEnding_2's curtain: SetGradient OutToBlack and the fade. onBlack: the
    // curtain is already black, one black hold, no first draw down.
    public void FadeOut(long frame, bool onBlack = false) => Begin(OutToBlack, frame, onBlack);

    // GotoEnding_3: SetGradient In, then StopFadeScreen (final level 0)
    public void FadeIn(long frame) => Begin(InFromBlack, frame);

    void Begin(int setting, long frame, bool onBlack = false)
    {
        // Copies the table's row, so the running fade works from a list of its own.
        _steps = [.. _table.Steps(setting)];
        _next = 0;
        // Two held frames before the first step is read. During them the level stays as Begin left
        // it.
        _hold = 2;
        _stepFrames = 0;
        _drawn = 0;
        _beginFrame = frame;
        _started = true;
        _inFromBlack = setting == InFromBlack;
        _setting = setting;
        _onBlack = onBlack;
        BlackFrame = 0;
        ClearFrame = 0;
        // An outward fade without onBlack keeps whatever level it inherits. It does not reset to
        // clear.
        if (_inFromBlack || _onBlack)
            _level = Black; // IN starts from BORDER: the curtain down in one frame
        Draw();
        if (Trace) GD.Print($"FADE SCREEN begins: setting {setting} at frame {frame} level {_level}");
    }

    public void Tick(long frame)
    {
        // A Tick on or before the begin frame is ignored, so a Tick on the same frame as Begin
        // never advances the fade.
        if (!_started || frame <= _beginFrame) return;
        // GradientScreen's guard: the first step begins (its wait timer resets)
        // only once a full interval has passed
        if (_hold > 0)
        {
            _hold--;
            _drawn++;
            // BlackFrame records the first frame drawn at full black. Zero means not yet.
            if (_level == Black && BlackFrame == 0)
                BlackFrame = frame;
            Draw();
            if (Trace) GD.Print($"FADE SCREEN: frame {frame} setting {_setting} level {_level} hold (clock {Clock})");
            return;
        }
        // Continue while a step is still being held or unread steps remain.
        if (_steps is not null && (_stepFrames > 0 || _next < _steps.Count))
        {
            if (_stepFrames == 0)
            {
                int step = _steps[_next++];
                // Steps are negated and clamped to 0..7. A step of -3 gives level 3, and any
                // positive step gives 0. With onBlack the level stays black throughout.
                if (!_onBlack) _level = Math.Clamp(-step, 0, Black);
                // A step is drawn on the frame it is read plus two more, three frames in all.
                _stepFrames = 3;
                if (_level == Black && BlackFrame == 0)
                    BlackFrame = frame;
                // Only a fade in from black records when the screen comes clear.
                if (_level == 0 && _inFromBlack && ClearFrame == 0)
                    ClearFrame = frame;
                if (Trace) GD.Print($"FADE SCREEN: frame {frame} setting {_setting} level {_level} step {step} (clock {Clock})");
            }
            else if (Trace) GD.Print($"FADE SCREEN: frame {frame} setting {_setting} level {_level} hold (clock {Clock})");
            _stepFrames--;
            _drawn++;
            Draw();
            return;
        }
        // the row's end; the curtain stays as the last step wrote it until the
        // next event
        _steps = null;
        // Active turns false here, but the rect stays visible if the level is above zero.
        _started = false;
        Draw();
        if (Trace) GD.Print($"FADE SCREEN: frame {frame} setting {_setting} level {_level} row-ended (clock {Clock})");
    }

    // the death path's ClearDisp: the landing black's wipe is a clear, not a
    // fade (no row is running here), so the curtain holds black
    public void HoldBlack()
    {
        _level = Black;
        _started = false;
        _steps = null;
        _hold = 0;
        // Clearing onBlack lets the next row's steps change the level again.
        _onBlack = false;
        Draw();
        if (Trace) GD.Print($"FADE SCREEN: level {Black} held");
    }

    // StopFadeScreen: the curtain is taken down and any running row dropped
    public void Retire()
    {
        // The level is left as it was. Only the visibility is dropped.
        _rect.Visible = false;
        _started = false;
        _steps = null;
        _hold = 0;
        _onBlack = false;
    }

    void Draw()
    {
        // Alpha is level/7: level 7 is opaque, and level 3 is about 0.43.
        _rect.Color = new Color(0, 0, 0, _level / (float)Black);
        // At level 0 the rect is hidden rather than drawn fully transparent.
        _rect.Visible = _level > 0;
    }
}
