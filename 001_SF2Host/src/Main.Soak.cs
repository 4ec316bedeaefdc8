/*
 * Adds soak-run support to the main node. StartSoak reads a "soak" argument, decimal or
 * 0x-prefixed hex, and builds a SoakRun whose exit callback stops audio and quits with the given
 * code. On each tick, SoakFrame hands that run a SoakContext snapshot built by SoakView, and calls
 * Finish once the frame count reaches _quitAt. SceneShots separately names screenshots taken
 * during a scene transition after fade-in and fade-out counters.
 */
using System;

using Godot;

using SF2.Host.Battle;
using SF2.Host.Soak;

namespace SF2.Host;

public partial class Main : Node2D, IGameFrameTick {
    /// <summary>Screenshots through a scene change: frames before the new scene
    /// arrives are named by the fade counters.</summary>
    private void SceneShots() {
        IBattleView? view = _view;
        if (view == null || !view.SceneTransition) return;
        // Once the new scene exists, _sceneSeen stays set, so later transition frames without a
        // scene count as fade-out.
        if (view.Scene != null) {
            _sceneSeen = true;
            return;
        }
        // With _sceneShotEvery at 4, shots fall on counter values 0, 4, 8 and so on, named for
        // example "in004" or "out008".
        int n = _sceneSeen ? _fadeOut : _fadeIn;
        if (n % _sceneShotEvery == 0)
            Shot((_sceneSeen ? "out" : "in") + n.ToString("D3"));
        if (_sceneSeen) _fadeOut++;
        else _fadeIn++;
    }

    private void StartSoak() {
        if (!_args.TryGetValue("soak", out string? s)) return;
        // "0x1F" parses as hex to 31 and "31" parses as decimal; any other text makes int.Parse
        // throw.
        int soak = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(s[2..], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture)
            : int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        _soak = new SoakRun(soak, code => {
            _audio?.Stop();
            GetTree().Quit(code);
        });
    }

    /// <summary>One tick of the soak's own business.</summary>
    private void SoakFrame() {
        if (_soak == null) return;
        _soak.Frame(SoakView());
        if (_frame >= _quitAt) _soak.Finish(_frame);
    }

    /// <summary>The soak-visible tick state: which screen is up, and (mid-encounter)
    /// what its FSM and view are doing.</summary>
    private SoakContext SoakView()
    {
        // The first non-null screen field in this order wins, so if several are set, the one
        // tested earlier is reported.
        SoakScreen screen = _logo != null ? SoakScreen.Logo
            : _intro != null ? SoakScreen.Intro
            : _menu != null ? SoakScreen.StartMenu
            : _title != null ? SoakScreen.Title
            : _witch != null ? SoakScreen.Witch
            : _camp != null ? SoakScreen.Camp
            : _services != null ? SoakScreen.Service
            : _fieldScreen != null ? SoakScreen.Field
            : _screen != null ? SoakScreen.Battle
            : _gameScreen != null ? SoakScreen.Story
            : SoakScreen.Other;
        bool ready = screen switch {
            SoakScreen.Other => false,
            SoakScreen.StartMenu => true,
            SoakScreen.Story => _gameScreen!.PressReady,
            _ => ScreenInputReady,
        };
        // A probe is taken only while the battle screen is in the tree and not disabled; otherwise
        // Battle and Probe are both null.
        var battle = screen == SoakScreen.Battle && _screen!.IsInsideTree()
                && _screen.ProcessMode != ProcessModeEnum.Disabled
            ? (SoakBattleProbe?)_screen.SoakProbe(_view as SessionView) : null;
        GameScreen? g = _gameScreen;
        string where = g != null && screen == SoakScreen.Story
            ? $"map={g.Session.State.Saved.Map} mode={g.Session.Mode}"
            : _camp is { } camp ? $"before-battle={camp.Battle}" : "";
        return new SoakContext
        {
            Frame = _frame,
            Screen = screen,
            Ready = ready,
            Battle = battle != null ? _screen : null,
            Probe = battle,
            Story = _gameScreen,
            Where = where,
            Root = GetTree().Root,
            Mode = _marathon != null ? "marathon"
                : _gameScreen != null || _storySession != null ? "story"
                : screen == SoakScreen.Battle ? "demo" : "-",
        };
    }
}
