using System;
using System.IO;
using Godot;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Host.Audio;
using SF2.Host.Field;

namespace SF2.Host.Intro;

// The game's opening: the four intro scripts back to back, with Start skipping the rest.
public sealed partial class IntroScreen : Node2D, IGameFrameTick
{
    public const uint IntroCutscene1 = 0x47F7E;
    public const uint IntroCutscene2 = 0x48380;
    public const uint IntroCutscene3 = 0x48540;
    public const uint IntroCutscene4 = 0x48A78;

    // Start skips the rest of the intro, and the intro then fades to black before the
    // title. IntroFadeFrames is the length of that fade, in 60 Hz game frames: 24, about
    // four fifths of a second.
    public const int IntroFadeFrames = 24;

    // FM track 9 plays under the whole opening; it is started once when the intro is set up.
    public const int MusicIntro = 0x9;

    private RomContent _content;
    private GameState _state;
    private Shader _shader;
    private FieldScreen _field;
    private AudioService _audio;
    private Action _finished;
    private string _shots;
    /// <summary>
    /// Starts at -1 so the first StartNext moves it to 0; it is then the index of the script
    /// playing.
    /// </summary>
    private int _index = -1;
    private bool _running;
    private bool _done;
    private int _fadeOut;

    public void Setup(RomContent content, GameState state, Shader shader, string shots,
                      Action finished, AudioService audio = null)
    {
        _content = content;
        _state = state;
        _shader = shader;
        _shots = shots;
        _finished = finished;
        _audio = audio;
        _field = new FieldScreen { ZIndex = 0, Audio = audio };
        AddChild(_field);
        _field.Setup(content, state, shader);
        GD.Print($"MUSIC {MusicIntro:X4}");
        _audio?.Play(SF2.Core.Sound.SoundCommand.FromWord(MusicIntro));
        StartNext();
    }

    // Start during the fade to black does nothing: the fade is already on its way, and
    // re-arming it would restart it from full on every press.
    public void Skip()
    {
        if (_done)
            return;

        _done = true;
        _running = false;
        _fadeOut = IntroFadeFrames;
        GD.Print("INTRO: skipped by Start, fading out over " + IntroFadeFrames + " frames, "
            + "then the title");
    }

    public override void _Input(InputEvent @event)
    {
        // Touch and mouse are the same tap-to-skip, so a started fade does not
        // restart on either device.
        if (_done)
            return;

        if (@event is InputEventScreenTouch t && t.Pressed)
        {
            GetViewport().SetInputAsHandled();
            Skip();
            return;
        }

        if (@event is InputEventMouseButton m && m.Pressed && m.ButtonIndex
            == MouseButton.Left)
        {
            GetViewport().SetInputAsHandled();
            Skip();
        }
    }

    public static readonly uint[] Scripts =
    {
        IntroCutscene1, IntroCutscene2, IntroCutscene3, IntroCutscene4,
    };

    private void StartNext()
    {
        // A StartNext deferred before a skip arrives after _done is set and returns here, so no
        // script starts during the fade.
        if (_done)
            return;

        _index++;
        // Running past the last script hands over to the title at once, with no fade; _done then
        // makes any later skip do nothing.
        if (_index >= Scripts.Length)
        {
            _done = true;
            GD.Print("INTRO: the four scripts played, handing the screen to the title");
            _running = false;
            _finished?.Invoke();
            return;
        }

        var address = Scripts[_index];
        // The scene key is the address in uppercase hex with a 0x prefix: 0x47F7E gives "0x47F7E".
        var decoded = _content.Scene("0x" + address.ToString("X"));
        var field = decoded.Set;
        var actscripts = decoded.Library;
        var entry = field.Entries["script"];
        var world = _content.NewFieldScriptWorld(_state, actscripts);
        // With no shots folder, null or empty, no shot path is passed; otherwise the paths are
        // script1 to script4 under it.
        var shot = _shots is { Length: > 0 }
            ? Path.Combine(_shots, "script" + (_index + 1))
            : null;
        _field.StartScript(field, entry, world, true, shot, decoded.Inline);
        _running = true;
        GD.Print($"INTRO: script {_index + 1} of {Scripts.Length} at 0x{decoded.Address:X}");
    }

    public void GameFrame()
    {
        if (_fadeOut > 0)
        {
            // _finished is invoked once: the count reaches zero once, and afterwards _running is
            // false, so later frames return early.
            if (--_fadeOut == 0)
            {
                GD.Print("INTRO: the fade out is done, handing the screen to the title");
                _finished?.Invoke();
            }
            return;
        }

        if (!_done && PadInput.StartHeld)
        {
            Skip();
            return;
        }

        if (!_running || _field.ScriptRunning)
            return;

        var report = _field.ScriptReport();
        // A refused script leaves _done false and _finished uninvoked, so the intro halts here
        // until Start, a tap or a click skips it.
        if (report.StartsWith("refused: ", StringComparison.Ordinal))
        {
            GD.Print($"INTRO: script {_index + 1} was refused, the intro stops: {report}");
            _running = false;
            return;
        }

        GD.Print($"INTRO: script {_index + 1} done ({report})");
        _running = false;
        // The next script is started after this frame tick, not inside it.
        CallDeferred(nameof(StartNext));
    }
}
