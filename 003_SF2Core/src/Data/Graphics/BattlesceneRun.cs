/*
 * Plays one battle scene frame by frame. The constructor checks the step list against the given
 * graphics, sets up the figures and starts a coroutine that runs an entry slide, then each step in
 * order, then an exit fade. Each Tick first runs the per-frame updates: idle frame counters,
 * status effect sprites, the spell stage, palette fades and pending moves. It then snapshots the
 * state into a SceneFrame and advances the coroutine by one yield, so the frame shows what earlier
 * ticks set up. Steps change shared fields such as positions, frame slots, windows, hit points and
 * the spell stage. They report events through Marks, StepsBegun and queued sounds, which callers
 * read after each Tick and empty with DrainSounds.
 */
using System.Collections.Immutable;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Sound;
using SF2.Core.Text;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Create one instance per scene and call Tick once per frame until Finished is true; Frame, Marks,
/// StepsBegun and AllyPlacedAfresh describe only the most recent Tick.
/// </summary>
public sealed class BattlesceneRun
{
    /// <summary>
    /// Not readonly: figure switches replace the ally or enemy parts with a with-expression, and
    /// later snapshots and animation lookups read the new value.
    /// </summary>
    private BattlesceneGraphics _g;
    private readonly BattlesceneChoice _choice;
    private readonly BattlesceneAnimations _animations;
    private readonly FadeTable _fade;
    private readonly IReadOnlyList<BattlesceneStep> _steps;
    private readonly IBattlesceneText _text;
    private readonly BattlesceneRunOptions _o;
    /// <summary>
    /// Each MoveNext runs the scene up to its next yield, which is one frame.
    /// </summary>
    private readonly IEnumerator<bool> _script;
    /// <summary>
    /// Set once the enumerator reports its end, so Tick stops calling MoveNext on it.
    /// </summary>
    private bool _scriptDone;

    /// <summary>
    /// Button states from the latest Tick, read by Cut whenever a wait checks whether it may end
    /// early.
    /// </summary>
    private bool _anyButton;
    private bool _actionButton;

    private bool _allyPresent;
    private bool _allyIdle;
    /// <summary>
    /// Index 0 or 1 into _allySets that picks which stored frame is drawn; idle counting and
    /// LoadAllyFrame flip it.
    /// </summary>
    private int _allyShown;
    /// <summary>
    /// The counter counts down toward a flip of the shown frame and is reloaded from the speed. A
    /// value of -1 (sleep or stun) goes to -2, -3 and so on and does not reach zero, so the idle
    /// frame stays still.
    /// </summary>
    private int _allyCounter, _allySpeed;
    /// <summary>
    /// _allyX and _allyY are offsets from the rest position given by AllyRest; _allyDissolve runs 1
    /// to 8 while the figure fades out and is 0 otherwise.
    /// </summary>
    private int _allyX, _allyY, _allyDissolve;
    private bool _allyMirrored;
    /// <summary>
    /// Position drawn while SlideAlly runs; it lags _allyX by one step.
    /// </summary>
    private int _allyViewX;

    private bool _allyMoving;
    private int? _allyCombatant, _enemyCombatant;
    /// <summary>
    /// Weapon frame, layer and offset used while an animation plays; the two idle fields hold the
    /// offsets for idle frame slot 0 and slot 1.
    /// </summary>
    private (int Frame, int Layer, int X, int Y) _weaponNow;
    private (int Frame, int Layer, int X, int Y) _weaponIdle1;
    private (int X, int Y) _weaponIdle2;
    /// <summary>
    /// Horizontal shifts set by the script and added during the next VInt; the kinds are the 0 to 4
    /// values from StatusKind.
    /// </summary>
    private int _allyPendingX, _allyStatusKind, _enemyStatusKind;

    /// <summary>
    /// Figures whose status offsets place the status sprites, and the last positions the status
    /// sprites were computed from.
    /// </summary>
    private BattleSprite? _allyStatusFigure, _enemyStatusFigure;
    private (int X, int Y) _allyStatusAt, _enemyStatusAt;
    /// <summary>
    /// True while the side is not inside an Animation; status sprites keep showing then even when
    /// the side is not idle.
    /// </summary>
    private bool _allyOutsideAnimation, _enemyOutsideAnimation;

    /// <summary>
    /// Fade setting that StartFade treats as a flash: its first fade level turns _flashOn on, and
    /// while on, the frame reports _retintLines as untinted lines.
    /// </summary>
    private const int FlashQuickly1 = 7;
    private int _retint, _retintLines;
    private bool _flashOn, _flashPending;
    private int _enemyStatusCounter;
    private StatusView? _allyStatusView, _enemyStatusView;
    /// <summary>
    /// Two frame slots: the drawn one, and the one a new frame is loaded into before the shown
    /// index flips to it.
    /// </summary>
    private readonly int[] _allySets = new int[2];
    private int _allyStatusCounter = 32;
    /// <summary>
    /// Horizontal offset built up by the stun status: each status tick adds +1 or -1, so it swings
    /// between two adjacent values.
    /// </summary>
    private int _allyTremble, _enemyTremble;
    /// <summary>
    /// While true, the weapon offset comes from the idle pair chosen by the shown frame slot
    /// instead of from _weaponNow.
    /// </summary>
    private bool _weaponInIdle = true;

    /// <summary>
    /// Any of these makes PutEnemyBack, run at EndAnimation, return the enemy to its resting place.
    /// </summary>
    private bool _enemyMovedBySwitch, _enemyMovedByHealing, _enemyMovedBySpell;

    private bool _enemyPresent;
    private bool _enemyIdle;
    private readonly int[] _enemySets = new int[2];
    private int _enemyShown;
    private int _enemyCounter, _enemySpeed;
    private int _enemyX, _enemyY, _enemyPendingX, _enemyMoving, _enemyDissolve;
    private readonly int[] _enemyPlaneRows = new int[12];
    private bool _enemyMirrored;
    private int _groundX, _groundY;
    private bool _hasGround;

    /// <summary>
    /// Background scroll and the window's vertical shift during shakes; _actorToMakeIdle is 1 or 2
    /// for the side whose Animation ran last, so EndAnimation knows which side to mark not idle.
    /// </summary>
    private int _backgroundX, _backgroundScrollY, _shiftY, _actorToMakeIdle;
    /// <summary>
    /// Levels of the four palette lines; fades write only the lines whose bit is set in _fadeLines.
    /// </summary>
    private readonly int[] _levels = [-7, -7, -7, -7];
    /// <summary>
    /// Levels still to apply for the running fade.
    /// </summary>
    private IEnumerator<int>? _fadeSteps;
    /// <summary>
    /// Frames left until the next fade level; reloaded from _fadeMax each time it reaches zero.
    /// </summary>
    private int _fadeCounter;
    private int _fadeMax = 3, _fadeLines;
    private bool _fadeActive;
    private int _lastFadeLevel;

    /// <summary>
    /// _settled turns on at a SettleWindows step and stays on; StepsBegun records its value for
    /// each step.
    /// </summary>
    private bool _allyWindow, _enemyWindow, _settled;
    private int? _allyWindowCombatant, _enemyWindowCombatant;
    private bool _allyWindowLeft, _enemyWindowLeft;
    private int _allyHp, _allyMp, _enemyHp, _enemyMp;
    /// <summary>
    /// Hit and magic points per combatant, created on first use by Live.
    /// </summary>
    private Dictionary<int, (int Hp, int Mp)>? _live;

    private DialogueWindow? _window;
    private DialoguePage? _page;
    private BattlesceneMessage? _message;
    /// <summary>
    /// _arrow is the blinking wait arrow; _finished is set at the very end of Exit.
    /// </summary>
    private bool _arrow, _finished;
    private bool _shaking;
    /// <summary>
    /// _shakeSide is 1 for an ally hit and 2 for an enemy hit, and the frame reports 0 while no
    /// shake runs.
    /// </summary>
    private int _shakeSide, _shakeX, _shakeY;

    /// <summary>
    /// Present only when both spell tilesets and spell tables were given; without it, dodges use
    /// the plain shift and cut-off flashes show no color.
    /// </summary>
    private readonly SpellStage? _stage;
    private SpellAnimation? _spell;
    private bool _dust;
    /// <summary>
    /// Ally combatant removed when a summon starts, so Idle can bring it back through
    /// EndInvocation.
    /// </summary>
    private int? _allyBeforeInvocation;

    /// <summary>
    /// Copying _o.Before on first use lets reactions record new values without changing the
    /// options' dictionary.
    /// </summary>
    private Dictionary<int, (int Hp, int Mp)> Live => _live ??= new Dictionary<int, (int, int)>(_o.Before);

    /// <summary>
    /// Figure state queued for one frame of delay; Tremble is the stun offset one status tick
    /// ahead, added to the delayed ally and weapon.
    /// </summary>
    private readonly Queue<(BattlesceneGraphics Graphics, int? AllyCombatant, int? EnemyCombatant,
        FigureView? Ally, WeaponView? Weapon, int? Ground, int GroundY, int Tremble)> _sprites = new();

    /// <summary>
    /// Spell and summon sprites are delayed by one frame like the figures; palette overrides and
    /// tint are delayed by two.
    /// </summary>
    private readonly Queue<(ImmutableArray<SpellSprite>, SpellTileset?)> _spellSprites = new();
    private readonly Queue<(ImmutableArray<SpellSprite>, TileSet?, int)> _invocationSprites = new();
    private readonly Queue<(ImmutableArray<PaletteOverride>, SpellTint)> _paletteQueue = new();
    private readonly Queue<SpellTint> _tintQueue = new();
    private SceneFrame _frame = new();

    /// <summary>
    /// Per-Tick event lists, cleared before each Tick's script step.
    /// </summary>
    private readonly List<(BattlesceneStep Step, bool SetWindowLeft)> _stepsBegun = new();
    private readonly List<BattlesceneMark> _marks = new();
    private readonly List<SoundCommand> _sounds = new();
    /// <summary>
    /// Statuses written by InitialStatus and React steps; StatusNow prefers them over the options'
    /// callback.
    /// </summary>
    private readonly Dictionary<int, Battle.StatusEffects> _currentStatus = new();

    /// <summary>
    /// Order matters: Validate throws before any state is built, the spell stage must exist before
    /// Initialize, and the enumerator is only created here, so the entry slide starts on the first
    /// Tick.
    /// </summary>
    public BattlesceneRun(BattlesceneGraphics graphics, BattlesceneChoice choice,
        BattlesceneAnimations animations, FadeTable fade, IReadOnlyList<BattlesceneStep> steps,
        IBattlesceneText text, BattlesceneRunOptions options)
    { _g = graphics; _choice = choice; _animations = animations; _fade = fade; _steps = steps;
      // _allyCombatant and _enemyCombatant must be set before Validate, because Side uses them to
      // find which figure an Animate step plays on.
      _text = text; _o = options; _allyCombatant = choice.Ally; _enemyCombatant = choice.Enemy; Validate();
      if (options.SpellTilesets != null && options.SpellTables != null)
          _stage = new SpellStage(options.Jitter, options.SpellTilesets, options.SpellTables,
              choice.EnemySprite, options.Invocations, options.InvocationLayout, options.InvocationMirrorLayout);
      Initialize(); _script = Script().GetEnumerator(); }

    public IReadOnlyList<BattlesceneMark> Marks => _marks;
    public IReadOnlyList<(BattlesceneStep Step, bool SetWindowLeft)> StepsBegun => _stepsBegun;
    /// <summary>
    /// Counts how many times the ally was placed at a new position during the latest Tick; Tick
    /// resets it.
    /// </summary>
    public int AllyPlacedAfresh { get; private set; }
    /// <summary>
    /// A fresh placement drops any stun offset built up so far.
    /// </summary>
    private void PlaceAllyAfresh() { _allyTremble = 0; AllyPlacedAfresh++; }
    /// <summary>
    /// Becomes true when Exit starts and stays true.
    /// </summary>
    public bool Exiting { get; private set; }
    /// <summary>
    /// Tells whether a step concerns the enemy side: by combatant for steps that name one, by the
    /// Enemy flag for figure switches, and false for any other step type.
    /// </summary>
    private static bool StepOnEnemy(BattlesceneStep step) =>
        step is Animate a ? BattlefieldGrid.IsEnemy(a.Combatant) : step is AnimateSpell b ? BattlefieldGrid.IsEnemy(b.Combatant)
        : step is React c ? BattlefieldGrid.IsEnemy(c.Combatant) : step is SetWindow d ? BattlefieldGrid.IsEnemy(d.Combatant)
        : step is MakeIdle e ? BattlefieldGrid.IsEnemy(e.Combatant) : step is SwitchFigure f ? f.Enemy
        : step is SwitchToAlone g && g.Enemy;
    public SceneFrame Frame => _frame;
    public bool Finished => _finished;
    /// <summary>
    /// Counts spell animations started by SpellSetup.
    /// </summary>
    public int SpellsPlayed { get; private set; }

    /// <summary>
    /// After Finished this does nothing. Otherwise VInt runs before the snapshot and the script
    /// advances after it, so the frame shows what the per-frame updates and earlier steps produced,
    /// while marks and steps begun hold only what this Tick's script step added.
    /// </summary>
    public void Tick(bool anyButton, bool? actionButton = null)
    {
        if (_finished) return;
        // Without a separate action button value, any button also counts as the action button.
        _anyButton = anyButton; _actionButton = actionButton ?? anyButton;
        VInt(); _frame = Snapshot(); _stepsBegun.Clear(); _marks.Clear(); AllyPlacedAfresh = 0;
        if (!_scriptDone && !_script.MoveNext()) _scriptDone = true;
        // Sounds the spell stage produced this Tick join the queue after the sounds the script
        // added.
        if (_stage != null) _sounds.AddRange(_stage.TakeSounds());
    }

    /// <summary>
    /// Hands over queued sounds in the order they were added and empties the queue; with none
    /// queued it returns an empty array.
    /// </summary>
    public IReadOnlyList<SoundCommand> DrainSounds()
    {
        if (_sounds.Count == 0) return Array.Empty<SoundCommand>();
        var result = _sounds.ToArray(); _sounds.Clear(); return result;
    }

    /// <summary>
    /// Fails early with NotSupportedException for content that could not be played: a spell with no
    /// spell graphics, a spell kind SpellAnimations does not support, a summon (kinds 17 to 20)
    /// without invocation pictures, or a figure switch with no figure source unless switches are
    /// ignored. Only Animate steps on the starting ally and enemy are checked, since Side looks at
    /// those combatants.
    /// </summary>
    private void Validate()
    {
        foreach (var step in _steps.OfType<Animate>())
        {
            AnimationHeader? header = null;
            if (Side(step.Combatant) == 1 && _g.Ally != null)
                header = _animations.Ally(step.Type, _g.Ally.Index, _g.Weapon?.Sprite.Index ?? -1).Header;
            else if (Side(step.Combatant) == 2 && _g.Enemy != null)
                header = _animations.Enemy(step.Type, _g.Enemy.Index).Header;
            if (header == null) continue;
            var spell = SpellOf(step, header);
            if (spell == 0) continue;
            if (_o.SpellTilesets == null || _o.SpellTables == null)
                throw new NotSupportedException("The scene plays a spell animation and no spell graphics were given.");
            if (!SpellAnimations.IsSupported(spell))
                throw new NotSupportedException($"Spell animation {spell & 31} (variation {((spell >> 5 & 3) + 1)}) is not played.");
            int kind = spell & 31;
            if (kind is >= 17 and <= 20 && (_o.Invocations == null || _o.InvocationLayout == null || _o.InvocationMirrorLayout == null))
                throw new NotSupportedException($"Spell animation {spell & 31} is a summon and no invocation pictures were given.");
        }
        if (_o.Figures == null && !_o.IgnoreFigureSwitches && _steps.Any(s => s is SwitchFigure or SwitchToAlone))
            throw new NotSupportedException("The scene switches figures and no figure source was given.");
    }

    /// <summary>
    /// Returns 0 for no spell. Type 1 never plays one. Types other than 2 treat a step value of 0
    /// or 0xFFFF as unset and fall back to the header's spell, where 255 means none. Only the low
    /// byte counts, and 255 or a zero kind means none: step value 0xFFFF with type 0 and header
    /// 0x23 gives 0x23, while with type 2 it gives 255 and so 0.
    /// </summary>
    private static int SpellOf(Animate step, AnimationHeader header)
    {
        if (step.Type == 1) return 0;
        int spell = step.Spell & 0xFFFF;
        if (step.Type != 2 && spell is 0 or 0xFFFF) spell = header.SpellAnimation == 255 ? 0 : header.SpellAnimation;
        spell &= 255;
        return spell == 255 || (spell & 31) == 0 ? 0 : spell;
    }

    /// <summary>
    /// 1 for the current ally combatant, 2 for the current enemy, 0 otherwise; the answer changes
    /// as switches and dissolves replace or clear those combatants.
    /// </summary>
    private int Side(int combatant) => _allyCombatant == combatant ? 1 : _enemyCombatant == combatant ? 2 : 0;

    private void Initialize()
    {
        // All InitialStatus steps are applied up front, which is why Run treats them as no-ops.
        foreach (var initial in _steps.OfType<InitialStatus>())
            foreach (var (combatant, written) in initial.Statuses) _currentStatus[combatant] = written;
        _allyCombatant = _choice.Ally; _enemyCombatant = _choice.Enemy;
        _allyPresent = _g.Ally != null;
        _allyStatusFigure = _g.Ally; _enemyStatusFigure = _g.Enemy;
        _enemyPresent = _g.Enemy != null;
        if (_allyPresent)
        { _allySpeed = _g.Ally!.AnimationSpeed; _allySets[0] = 0; _allySets[1] = _g.Ally.Frames.Length > 1 && !_g.AllyStatic ? 1 : 0;
          if (_g.Weapon is var (_, _, idle)) { _weaponIdle1 = (idle.Frame, idle.Layer, idle.X, idle.Y); _weaponIdle2 = (idle.AlternateX, idle.AlternateY); _weaponNow = _weaponIdle1; }
          // Halving the counter makes the ally's first idle flip come at half its speed; a frozen
          // -1 stays -1 under the arithmetic shift.
          _allyX = 22; _allyIdle = true; _allyOutsideAnimation = true; ApplyAllyStatus(); _allyCounter >>= 1; }
        if (_enemyPresent)
        { _enemySpeed = _g.Enemy!.AnimationSpeed; _enemySets[0] = 0; _enemySets[1] = _g.Enemy.Frames.Length > 1 && !_g.EnemyStatic ? 1 : 0;
          _enemyX = -22; _enemyIdle = true; _enemyOutsideAnimation = true; ApplyEnemyStatus(); }
        // Pre-running the idle counters sets the starting idle phase before the first frame.
        for (int i = 0; i < _o.IdlePreRoll; i++) IdleCounters();
        InitializeStatusEffects();
        // Ground shows only with an ally present. Entry moves the ally from 22, the ground from
        // 22, the enemy from -22 and the background from -44 in steps of 2, all ending at 0 after
        // its 22 frames.
        _hasGround = _g.Ground != null && _allyPresent; _groundX = 22; _backgroundX = -44;
        Array.Clear(_enemyPlaneRows);
        _allyWindow = _allyPresent; _enemyWindow = _enemyPresent;
        _allyWindowCombatant = _allyPresent ? _choice.Ally : null;
        _enemyWindowCombatant = _enemyPresent ? _choice.Enemy : null;
        // A mirrored ally's window goes on the left; the enemy's window goes on the left when it
        // is not mirrored.
        _allyWindowLeft = _allyMirrored; _enemyWindowLeft = !_enemyMirrored;
        _allyHp = _allyMp = _enemyHp = _enemyMp = 0;
        if (_choice.Ally is int a && Live.TryGetValue(a, out var ha)) { _allyHp = ha.Hp; _allyMp = ha.Mp; }
        if (_choice.Enemy is int b && Live.TryGetValue(b, out var hb)) { _enemyHp = hb.Hp; _enemyMp = hb.Mp; }
    }

    /// <summary>
    /// Order: status written during the scene, then the options' callback, then the given fallback.
    /// </summary>
    private Battle.StatusEffects StatusNow(int who, Battle.StatusEffects fallback) =>
        !_currentStatus.TryGetValue(who, out var status) ? _o.StatusOf?.Invoke(who) ?? fallback : status;

    /// <summary>
    /// A null status keeps the one already written; idle speed and status kind are recomputed only
    /// if the combatant is on a present side.
    /// </summary>
    private void TakeStatus(int combatant, Battle.StatusEffects? written)
    {
        if (written != null) _currentStatus[combatant] = written;
        int side = Side(combatant);
        if (side == 1 && _allyPresent) ApplyAllyStatus();
        else if (side == 2 && _enemyPresent) ApplyEnemyStatus();
    }

    /// <summary>
    /// Reloads the idle counter from the current speed, halves the speed for Boost and doubles it
    /// for Slow (both together bring it back, as 8 to 4 to 8), and freezes idling with -1 for sleep
    /// or stun. The status kind is cleared first so an absent side shows none.
    /// </summary>
    private void ApplyAllyStatus()
    {
        _allyCounter = _allySpeed;
        var status = _allyCombatant is int who ? StatusNow(who, _o.AllyStatus) : _o.AllyStatus;
        _allyStatusKind = 0;
        if (!_allyPresent) return;
        if (status.Boost != 0) _allySpeed >>= 1; if (status.Slow != 0) _allySpeed <<= 1;
        if (status.Sleep != 0 || status.Stun) _allyCounter = -1;
        _allyStatusKind = StatusKind(status, true);
    }

    /// <summary>
    /// Later checks win, so stun (4) outranks sleep (3), muddle (2) and silence (1). Allies test
    /// the Muddle value, enemies the Muddle2 flag.
    /// </summary>
    private static int StatusKind(Battle.StatusEffects s, bool ally)
    {
        int kind = 0;
        if (s.Silence != 0) kind = 1;
        if (ally ? s.Muddle != 0 : s.Muddle2) kind = 2;
        if (s.Sleep != 0) kind = 3;
        if (s.Stun) kind = 4;
        return kind;
    }

    private void ApplyEnemyStatus()
    {
        _enemyCounter = _enemySpeed;
        var status = _enemyCombatant is int who ? StatusNow(who, _o.EnemyStatus) : _o.EnemyStatus;
        _enemyStatusKind = 0;
        if (!_enemyPresent) return;
        if (status.Boost != 0) _enemySpeed >>= 1; if (status.Slow != 0) _enemySpeed <<= 1;
        if (status.Sleep != 0 || status.Stun) _enemyCounter = -1;
        _enemyStatusKind = StatusKind(status, false);
    }

    /// <summary>
    /// Per-frame updates run before each snapshot, in this order. Enemy moves go through two
    /// stages: a pending shift set by the script becomes _enemyMoving on the next call and is added
    /// on the call after, so the enemy moves one frame later than the ally, whose pending shift is
    /// added at once.
    /// </summary>
    private void VInt()
    {
        IdleCounters();
        UpdateStatusEffects();
        if (_retint > 0) _retint--;
        ApplySpellFade();
        UpdateSpell();
        ApplySpellBackground();
        if (_enemyMoving != 0) { _enemyX += _enemyMoving; _enemyMoving = 0; }
        if (_enemyPendingX != 0) { _enemyMoving = _enemyPendingX; _enemyPendingX = 0; }
        if (_allyPendingX != 0) { _allyX += _allyPendingX; _allyPendingX = 0; }
        // A fade waits firstCounter calls for its first level, then _fadeMax calls for each next
        // one, and stops when the table runs out; a pending flash turns on at the first level.
        if (_fadeActive && --_fadeCounter == 0)
        {
            _fadeCounter = _fadeMax;
            if (_fadeSteps == null || !_fadeSteps.MoveNext()) { _fadeActive = false; }
            else
            {
                if (_flashPending) { _flashOn = true; _flashPending = false; }
                _lastFadeLevel = _fadeSteps.Current;
                for (int i = 0; i < 4; i++) if ((_fadeLines & (1 << i)) != 0) _levels[i] = _lastFadeLevel;
            }
        }
    }

    /// <summary>
    /// Runs only while the stage is toggled on with a nonzero state. State 3 or higher resets at
    /// once; state 2, set by EndSpell, zeroes the countdown so the animation winds down. Once the
    /// animation clears Toggle, the stage is reset in the same call.
    /// </summary>
    private void UpdateSpell()
    {
        var spell = _stage;
        if (spell is not { Toggle: not 0, State: not 0 }) return;
        if (spell.State >= 3) { ReinitializeAfterSpell(); return; }
        if (spell.State == 2) spell.Countdown = 0;
        if (spell.Countdown != 0) spell.Countdown--;
        _spell?.Update();
        if (spell.Toggle == 0) ReinitializeAfterSpell();
    }

    /// <summary>
    /// Returns the stage to idle so a later SpellSetup, which needs Toggle at 0, can start a new
    /// animation; 1312 is the same first tile the snapshot reports when there is no stage.
    /// </summary>
    private void ReinitializeAfterSpell()
    {
        var spell = _stage!;
        spell.Flash = null; spell.ClearSprites(); spell.ClearSlots(); spell.ClearInvocation();
        spell.Tileset = null; spell.TilesetFirstTile = 1312; spell.Countdown = 0; spell.VariationByte = 0;
        spell.State = 0; spell.Toggle = 0; spell.ShakeCount = 0; spell.ActorSwitchState = 0;
        spell.ReactionHold = false;
        spell.ResetPulse(); spell.FadeRequest = null; spell.DimAllyPalette = false;
        spell.BackgroundScroll = 0; _backgroundScrollY = 0;
        _spell = null;
    }

    /// <summary>
    /// A fade request from the stage is consumed once and runs with three frames per level,
    /// starting after three frames.
    /// </summary>
    private void ApplySpellFade()
    {
        if (_stage?.FadeRequest is not var (level, lines)) return;
        _stage.FadeRequest = null;
        StartFade(level, lines, 3, 3);
    }

    private void ApplySpellBackground()
    {
        // The stage's background scroll replaces the scene's own scroll whenever the two differ.
        if (_stage != null && _stage.BackgroundScroll != _backgroundScrollY) _backgroundScrollY = _stage.BackgroundScroll;
    }

    /// <summary>
    /// Each call counts a present, idle side down; at zero it flips the shown slot and reloads, so
    /// a speed of 8 flips every 8 calls.
    /// </summary>
    private void IdleCounters()
    {
        if (_enemyIdle && _enemyPresent && --_enemyCounter == 0)
        { _enemyShown ^= 1; _enemyCounter = _enemySpeed; }
        if (_allyIdle && _allyPresent && --_allyCounter == 0)
        { _allyShown ^= 1; _allyCounter = _allySpeed; }
    }

    /// <summary>
    /// Stun offset the ally will get on the next status tick: the counter is taken one ahead, +1
    /// for an even value and -1 for odd. It travels with the delayed figure state.
    /// </summary>
    private int AllyTrembleAhead => _allyStatusKind == 4 && (_allyIdle || _allyOutsideAnimation)
        ? Tremble((_allyStatusCounter + 1) % 64) : 0;

    private static int Tremble(int counter) => counter % 2 == 0 ? 1 : -1;

    /// <summary>
    /// A first update with both counters at 0 builds starting status sprites; then the counters are
    /// set to 32 and 0 and run forward by the lead count. The ally's stun offset is zeroed before
    /// the last of these updates, so at most one step of it remains.
    /// </summary>
    private void InitializeStatusEffects()
    {
        _allyStatusCounter = 0; _enemyStatusCounter = 0;
        UpdateStatusEffects();
        _allyStatusCounter = 32; _enemyStatusCounter = 0;
        int lead = _o.StatusCounterLead ?? SceneTiming.StatusCounterLeadFor(_allyPresent, _enemyPresent);
        for (int i = 0; i < lead; i++) { if (i == lead - 1) _allyTremble = 0; UpdateStatusEffects(); }
    }

    /// <summary>
    /// Both counters wrap at 64. A side shows its status only while idle or outside an animation.
    /// The ally's place comes from the last emitted frame, which is one frame delayed, plus its
    /// rest x and 192; the enemy's comes from its live position plus 144 and 176. Stun changes the
    /// tremble fields through the ref parameter instead of drawing a sprite.
    /// </summary>
    private void UpdateStatusEffects()
    {
        var gfx = _g.Layouts.Status;
        _allyStatusCounter = (_allyStatusCounter + 1) % 64;
        int kind = _allyIdle || _allyOutsideAnimation ? _allyStatusKind : 0;
        int offsetY = _allyStatusFigure?.StatusOffsetY ?? 0;
        int offsetX = (_allyMirrored ? _allyStatusFigure?.MirroredStatusOffsetX : _allyStatusFigure?.StatusOffsetX) ?? 0;
        int x = (_frame.Ally is { } af ? AllyRest + af.X : 0), y = _frame.Ally is { } fy ? 192 + fy.Y : 0;
        _allyStatusAt = (x, y);
        _allyStatusView = StatusSprite(gfx, kind, _allyStatusCounter, x + offsetX, y + offsetY, ref _allyTremble);
        _enemyStatusCounter = (_enemyStatusCounter + 1) % 64;
        kind = _enemyIdle || _enemyOutsideAnimation ? _enemyStatusKind : 0;
        offsetY = _enemyStatusFigure?.StatusOffsetY ?? 0;
        offsetX = (_enemyMirrored ? _enemyStatusFigure?.MirroredStatusOffsetX : _enemyStatusFigure?.StatusOffsetX) ?? 0;
        _enemyStatusAt = (_enemyX + _enemyTremble, _enemyY);
        _enemyStatusView = StatusSprite(gfx, kind, _enemyStatusCounter, _enemyX + _enemyTremble + 144 + offsetX, _enemyY + 176 + offsetY, ref _enemyTremble);
    }

    /// <summary>
    /// Silence shows for counts 16 to 31 and 48 to 63. Stars change every 8 counts. Sleep cycles
    /// through a blank and each Zzz sprite every 16 counts: with three Zzz sprites, counts 0 to 15
    /// show none, 16 to 31 the first, and so on. Stun draws nothing but moves tremble by one each
    /// count.
    /// </summary>
    private static StatusView? StatusSprite(StatusAnimationGraphics gfx, int kind, int counter, int x, int y, ref int tremble)
    {
        switch (kind)
        {
            case 1:
                return counter / 16 % 2 == 1 ? new StatusView(x + gfx.Silence.X, y + gfx.Silence.Y, gfx.Silence) : null;
            case 2:
                var star = gfx.Stars[counter / 8 % gfx.Stars.Length];
                return new StatusView(x + star.X, y + star.Y, star);
            case 3:
                int choice = counter / 16 % (gfx.Zzz.Length + 1);
                if (choice == 0) return null;
                var zzz = gfx.Zzz[choice - 1];
                return new StatusView(x + zzz.X, y + zzz.Y, zzz);
            case 4:
                tremble += Tremble(counter);
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Setting 7 marks a flash and keeps its line mask. Entry's StartFade(1, 15, 3, 4) gives its
    /// first level after four frames and one more every three frames, on all four lines.
    /// </summary>
    private void StartFade(int setting, int lines, int max, int firstCounter)
    {
        if (setting == FlashQuickly1) { _flashPending = true; _retintLines = lines; }
        _fadeSteps = _fade.Steps(setting).GetEnumerator();
        _fadeCounter = firstCounter; _fadeMax = max; _fadeLines = lines; _fadeActive = true;
    }

    /// <summary>
    /// Builds the frame from current fields, but figures and spell sprites pass through queues that
    /// return the entry from one Snapshot earlier, and palette overrides and tint from two earlier.
    /// On the first calls the queue is short and the oldest entry held is used. Status sprites,
    /// windows, hit points and dialogue are not delayed.
    /// </summary>
    private SceneFrame Snapshot()
    {
        FigureView? ally = null, enemy = null; WeaponView? weapon = null;
        if (_allyPresent || _allyDissolve > 0)
        {
            int set = _allySets[_allyShown];
            ally = new FigureView(set, AllyViewX + _allyTremble, _allyY, _allyDissolve) { Mirrored = _allyMirrored };
            if (_g.Weapon != null && _allyPresent)
            {
                var (x, y) = _weaponX;
                // Weapon frame bits: the low two pick the picture, 0x10 flips it (reversed again
                // for a mirrored ally), 0x20 is passed on as a flag, and layer 2 sets the last
                // flag.
                weapon = new WeaponView(_weaponNow.Frame & 3, ((_weaponNow.Frame & 0x10) != 0) ^ _allyMirrored,
                    (_weaponNow.Frame & 0x20) != 0, _weaponNow.Layer == 2, x, y);
            }
        }
        if (_enemyPresent || _enemyDissolve > 0)
            enemy = new FigureView(_enemySets[_enemyShown], _enemyX + _enemyTremble, _enemyY, _enemyDissolve) { Mirrored = _enemyMirrored };
        _sprites.Enqueue((_g, _allyCombatant, _enemyCombatant, ally, weapon, _hasGround ? _groundX : null, _groundY, AllyTrembleAhead));
        // With a single entry, on the very first snapshot, nothing is delayed and no stun offset
        // is added.
        bool delayed = _sprites.Count > 1;
        var state = delayed ? _sprites.Dequeue() : _sprites.Peek();
        if (delayed && state.Ally is { } delayedAlly) state = state with { Ally = delayedAlly with { X = delayedAlly.X + state.Tremble } };
        if (delayed && state.Weapon is { } delayedWeapon) state = state with { Weapon = delayedWeapon with { X = delayedWeapon.X + state.Tremble } };
        _spellSprites.Enqueue((_stage?.Snapshot() ?? ImmutableArray<SpellSprite>.Empty, _stage?.Tileset));
        var spellState = _spellSprites.Count > 1 ? _spellSprites.Dequeue() : _spellSprites.Peek();
        var tiles = _stage?.InvocationTiles;
        _invocationSprites.Enqueue((_stage?.SnapshotInvocation() ?? ImmutableArray<SpellSprite>.Empty, tiles?.Frames, tiles?.Base ?? 256));
        var invocationState = _invocationSprites.Count > 1 ? _invocationSprites.Dequeue() : _invocationSprites.Peek();
        var palette = ImmutableArray.CreateBuilder<PaletteOverride>();
        var tileset = _stage?.Tileset; if (tileset != null) for (int i = 0; i < SpellTileset.PaletteIndexes.Length; i++) palette.Add(new PaletteOverride(2, SpellTileset.PaletteIndexes[i], tileset.Colors[i]));
        if (_stage != null) palette.AddRange(_stage.InvocationPalette()); if (_stage != null) palette.AddRange(_stage.PaletteWrites);
        if (_stage?.Flash is { } color) { palette.Add(new PaletteOverride(0, 0, color)); palette.Add(new PaletteOverride(2, 2, color)); }
        _paletteQueue.Enqueue((palette.ToImmutable(), _stage?.Tint ?? SpellTint.None));
        // A count above 2 means two frames of history are held: the third Snapshot returns the
        // first entry, the fourth the second.
        var paletteState = _paletteQueue.Count > 2 ? _paletteQueue.Dequeue() : _paletteQueue.Peek();
        _tintQueue.Enqueue(_stage?.Tint ?? SpellTint.None);
        var tint = _tintQueue.Count > 2 ? _tintQueue.Dequeue() : _tintQueue.Peek();
        // PaletteLevels and EnemyPlaneRows are copies, so later fades and cut-offs don't alter a
        // frame already handed out.
        var frame = new SceneFrame { SpellSprites = spellState.Item1, SpellTileset = spellState.Item2,
            SpellTilesetFirstTile = _stage?.TilesetFirstTile ?? 1312,
            InvocationSprites = invocationState.Item1, InvocationTiles = invocationState.Item2,
            InvocationTilesFirstTile = invocationState.Item3,
            Tint = tint, SpellCountdown = _stage?.Countdown ?? 0, SpellToggle = _stage?.Toggle ?? 0,
            DimAllyPalette = _stage?.DimAllyPalette ?? false, Overrides = paletteState.Item1,
            PaletteLevels = [.. _levels], UntintedLines = _flashOn || _retint > 0 ? _retintLines : 0,
            BackgroundX = _backgroundX, BackgroundScrollY = _backgroundScrollY, EnemyPlaneRows = [.. _enemyPlaneRows],
            Graphics = state.Graphics, AllyCombatant = state.AllyCombatant, EnemyCombatant = state.EnemyCombatant,
            Ally = state.Ally, Weapon = state.Weapon, AllyStatusActive = _allyIdle || _allyOutsideAnimation,
            EnemyStatusActive = _enemyIdle || _enemyOutsideAnimation,
            AllySideCombatant = _allyCombatant, EnemySideCombatant = _enemyCombatant,
            AllyOutsideAnimation = _allyOutsideAnimation, EnemyOutsideAnimation = _enemyOutsideAnimation,
            AllyStatusKind = _allyStatusKind, EnemyStatusKind = _enemyStatusKind,
            AllyStatusCounter = _allyStatusCounter, EnemyStatusCounter = _enemyStatusCounter,
            AllyStatusAt = _allyStatusAt, EnemyStatusAt = _enemyStatusAt,
            AllyStatusOffsetX = _allyStatusFigure?.StatusOffsetX ?? 0, AllyStatusOffsetY = _allyStatusFigure?.StatusOffsetY ?? 0,
            EnemyStatusOffsetX = _enemyStatusFigure?.StatusOffsetX ?? 0, EnemyStatusOffsetY = _enemyStatusFigure?.StatusOffsetY ?? 0,
            AllyStatus = _allyStatusView, EnemyStatus = _enemyStatusView, Enemy = enemy,
            GroundX = _hasGround ? _groundX : null, GroundY = _groundY,
            AllyWindow = _allyWindow, EnemyWindow = _enemyWindow, AllyWindowCombatant = _allyWindowCombatant, EnemyWindowCombatant = _enemyWindowCombatant,
            AllyWindowLeft = _allyWindowLeft, EnemyWindowLeft = _enemyWindowLeft, AllyIdle = _allyIdle && _allyPresent,
            EnemyIdle = _enemyIdle && _enemyPresent, AllyHp = _allyHp, AllyMp = _allyMp,
            EnemyHp = _enemyHp, EnemyMp = _enemyMp, Settled = _settled, DialogueOpen = _window != null,
            Page = _page, Message = _message, WaitArrow = _arrow, WindowShiftY = _shiftY,
            Shaking = _shaking, ShakeSide = _shaking ? _shakeSide : 0, ShakeX = _shakeX, ShakeY = _shakeY,
            DustCloud = _dust, Finished = _finished };
        return frame;
    }

    /// <summary>
    /// While sliding, the ally is drawn at the lagging view position.
    /// </summary>
    private int AllyViewX => _allyMoving ? _allyViewX : _allyX;
    /// <summary>
    /// Idle offsets come from the pair matching the shown slot. Mirroring turns an offset x into 32
    /// - x - 112, so 10 becomes -90.
    /// </summary>
    private (int X, int Y) _weaponX
    {
        get
        {
            int x = _weaponInIdle ? (_allyShown == 0 ? _weaponIdle1.X : _weaponIdle2.X) : _weaponNow.X;
            int y = _weaponInIdle ? (_allyShown == 0 ? _weaponIdle1.Y : _weaponIdle2.Y) : _weaponNow.Y;
            return (AllyViewX + _allyTremble + (_allyMirrored ? 32 - x - 112 : x), _allyY + y);
        }
    }

    /// <summary>
    /// Yields one frame per count; zero or less yields none, so Wait(0) passes no frame.
    /// </summary>
    private IEnumerable<bool> Wait(int frames) { for (int i = 0; i < frames; i++) yield return true; }

    private bool Cut(SceneWait wait) => BattlesceneWaits.Cut(wait, _anyButton, _actionButton);

    /// <summary>
    /// Checks the buttons before each frame, so a button held when the wait starts ends it without
    /// using a frame.
    /// </summary>
    private IEnumerable<bool> WaitUnlessHeld(int frames, SceneWait wait)
    {
        for (int i = 0; i < frames; i++) { if (Cut(wait)) yield break; yield return true; }
    }

    /// <summary>
    /// Entry, then each step in list order, then Exit; every yielded value is one frame.
    /// </summary>
    private IEnumerable<bool> Script()
    {
        foreach (var w in Entry()) yield return w;
        foreach (var step in _steps)
            foreach (var w in Run(step)) yield return w;
        foreach (var w in Exit()) yield return w;
    }

    /// <summary>
    /// 22 frames of sliding, then more frames until the fade-in has finished.
    /// </summary>
    private IEnumerable<bool> Entry()
    {
        StartFade(1, 15, 3, 4);
        for (int i = 0; i < 22; i++) { _backgroundX += 2; _enemyPendingX = 1; _allyPendingX = -1; if (_hasGround) _groundX--; yield return true; }
        while (_fadeActive) yield return true;
    }

    /// <summary>
    /// Logs the step with the _settled flag as it is when the step starts.
    /// </summary>
    private IEnumerable<bool> Run(BattlesceneStep step)
    {
        _stepsBegun.Add((step, _settled));
        switch (step)
        {
            case ShowMessage m:
                foreach (var w in Show(m)) yield return w;
                if (m.ClosesAfter) foreach (var w in Close()) yield return w;
                break;
            case CloseDialogue: foreach (var w in Close()) yield return w; break;
            // Ends only this step; later steps in the list still run.
            case EndScene: yield break;
            case Animate a:
                // Picks the side by BattlefieldGrid.IsEnemy, not Side, so a status kind is cleared
                // even when the combatant is not the one shown.
                if (BattlefieldGrid.IsEnemy(a.Combatant)) _enemyStatusKind = 0; else _allyStatusKind = 0;
                _marks.Add(BattlefieldGrid.IsEnemy(a.Combatant) ? BattlesceneMark.EnemyStatusCleared : BattlesceneMark.AllyStatusCleared);
                foreach (var w in Animation(a)) yield return w; break;
            case AnimateSpell s:
                if (BattlefieldGrid.IsEnemy(s.Combatant)) _enemyStatusKind = 0; else _allyStatusKind = 0;
                _marks.Add(BattlefieldGrid.IsEnemy(s.Combatant) ? BattlesceneMark.EnemyStatusCleared : BattlesceneMark.AllyStatusCleared);
                // A spell step runs as an Animate of type 4.
                var animate = new Animate(s.Combatant, 4, s.Spell); foreach (var w in Animation(animate)) yield return w; break;
            case React r: foreach (var w in Reaction(r)) yield return w; break;
            case MakeIdle i:
                _marks.Add(BattlefieldGrid.IsEnemy(i.Combatant) ? BattlesceneMark.EnemyStatusCleared : BattlesceneMark.AllyStatusCleared);
                foreach (var w in Idle(i.Combatant)) yield return w; break;
            case EndAnimation:
                // Marks the side that animated last as not idle, then returns the enemy to rest if
                // something moved it.
                if (_actorToMakeIdle == 1) { _allyIdle = false; _marks.Add(BattlesceneMark.AllyStatusCleared); }
                else if (_actorToMakeIdle == 2) { _enemyIdle = false; _marks.Add(BattlesceneMark.EnemyStatusCleared); }
                PutEnemyBack(); break;
            case HideEnemy: foreach (var w in CutOffSetup()) yield return w; break;
            case SetWindow s:
                _marks.Add(BattlefieldGrid.IsEnemy(s.Combatant) ? BattlesceneMark.EnemyStatusApplied : BattlesceneMark.AllyStatusApplied);
                if (BattlefieldGrid.IsEnemy(s.Combatant)) { _enemyWindow = true; _enemyWindowCombatant = s.Combatant; _enemyWindowLeft = !_enemyMirrored; }
                else { _allyWindow = true; _allyWindowCombatant = s.Combatant; _allyWindowLeft = _allyMirrored; }
                // A filled window resets the background to 0 and flags the enemy to be put back at
                // EndAnimation.
                if (s.Fill)
                { if (s.Fill) _backgroundX = 0; if (BattlefieldGrid.IsEnemy(s.Combatant)) _enemyMovedBySwitch = true; }
                break;
            case PlaySound s: _sounds.Add(s.Sound); break;
            // Waits (Frames + 1) * 2 frames: 3 gives 8.
            case Wait w: foreach (var _ in Wait((w.Frames + 1) * 2)) yield return true; break;
            case SettleWindows: _settled = true; break;
            case InitialStatus: break;
            // Later status reads fall back to the callback or the side's default.
            case ClearInitialStatus: _currentStatus.Clear(); break;
            case SwitchFigure f: foreach (var w in SwitchFigureStep(f)) yield return w; break;
            case SwitchToAlone a: foreach (var w in SwitchToAloneStep(a)) yield return w; break;
            // Any step type not handled above is rejected.
            default: throw new ArgumentOutOfRangeException(nameof(step));
        }
    }

    /// <summary>
    /// A timed message with NoMessages set shows nothing and waits 2^(8 - speed) + 1 frames with
    /// speed clamped to 0..3: speed 0 gives 257 frames, speed 3 gives 33. Any button ends the wait
    /// early.
    /// </summary>
    private IEnumerable<bool> Show(ShowMessage m)
    {
        if (m.Timed && _o.NoMessages)
        { foreach (var w in WaitUnlessHeld((1 << (8 - Math.Clamp(_o.MessageSpeed, 0, 3))) + 1, SceneWait.AnyButton)) yield return w; yield break; }
        // A new window takes three frames to open before typing starts.
        if (_window == null) { _window = _text.NewWindow(); _page = _window.Current; foreach (var w in Wait(3)) yield return w; }
        foreach (var step in _text.Type(_window, m.Message, _o.MessageSpeed))
        {
            _message = m.Message; _page = step.Page;
            switch (step.Kind)
            {
                case TypeKind.Glyph:
                    // Each glyph shows for one frame before its skippable delay.
                    yield return true;
                    foreach (var w in WaitUnlessHeld(step.Frames, SceneWait.AnyButton)) yield return w; break;
                case TypeKind.Scroll:
                    foreach (var w in Wait(step.Frames)) yield return w; break;
                case TypeKind.Delay:
                    // Delays inside the text end early only on the action button; scrolls and
                    // fixed delays cannot be cut.
                    foreach (var w in WaitUnlessHeld(step.Frames, SceneWait.ActionButton)) yield return w; break;
                case TypeKind.FixedDelay:
                    foreach (var w in Wait(step.Frames)) yield return w; break;
                case TypeKind.WaitForButton:
                    foreach (var w in WaitForButton()) yield return w; break;
            }
        }
        // Untimed messages end as soon as typing ends; timed ones then hold, waiting for a button
        // at speed 0 and otherwise for 2^(8 - speed) + 1 frames, which is 65 at speed 2.
        if (!m.Timed) yield break;
        if (_o.MessageSpeed == 0) { foreach (var w in WaitForButton()) yield return w; }
        else foreach (var w in WaitUnlessHeld((1 << (8 - _o.MessageSpeed)) + 1, SceneWait.AnyButton)) yield return w;
    }

    private IEnumerable<bool> WaitForButton()
    {
        // The arrow blinks by the count of frames waited; after the press it is hidden and a sound
        // command is queued.
        int n = 0; while (!Cut(SceneWait.WaitForButton)) { _arrow = BattlesceneWindows.WaitArrowOn(n++); yield return true; }
        _arrow = false; _sounds.Add(SoundCommand.FromWord(67));
    }

    /// <summary>
    /// Closing takes two frames and does nothing when no window is open.
    /// </summary>
    private IEnumerable<bool> Close()
    {
        if (_window == null) yield break;
        foreach (var w in Wait(2)) yield return w;
        _window = null; _page = null; _message = null;
    }

    /// <summary>
    /// Screen x of the ally's resting place; _allyX is an offset from it, so screen targets become
    /// offsets by subtracting this.
    /// </summary>
    private int AllyRest => _allyMirrored ? 152 : 264;
        
    private IEnumerable<bool> SwitchFigureStep(SwitchFigure s)
    {
        if (s.Enemy) foreach (var w in SwitchEnemy(s.Combatant, s.Direction)) yield return w;
        else foreach (var w in SwitchAlly(s.Combatant, s.Direction)) yield return w;
    }

    /// <summary>
    /// The side being left alone is brought in with direction 3. When the ally is left alone, the
    /// enemy is removed with the ally's combatant passed on, so the background lookup has an ally
    /// combatant even if none is on screen.
    /// </summary>
    private IEnumerable<bool> SwitchToAloneStep(SwitchToAlone s)
    {
        if (s.Enemy)
        { foreach (var w in SwitchAlly(-1, 0)) yield return w; foreach (var w in SwitchEnemy(s.Combatant, 3)) yield return w; _enemyOutsideAnimation = true; _marks.Add(BattlesceneMark.EnemyAlone); }
        else
        { foreach (var w in SwitchEnemy(-1, 0, s.Combatant)) yield return w; foreach (var w in SwitchAlly(s.Combatant, 3)) yield return w; _allyOutsideAnimation = true; _marks.Add(BattlesceneMark.AllyAlone); }
    }

    /// <summary>
    /// Waits while the stage reports state 1, then sets 2 for the length of the switch; SwitchDone
    /// sets 3.
    /// </summary>
    private IEnumerable<bool> WaitForSwitchHandshake()
    {
        while (_stage?.ActorSwitchState == 1) yield return true;
        if (_stage != null) _stage.ActorSwitchState = 2;
    }

    private void SwitchDone()
    {
        if (_stage != null) _stage.ActorSwitchState = 3;
    }

    /// <summary>
    /// A negative who removes the ally. The incoming figures are fetched before the old ally
    /// leaves. Direction bit 2 sends the old ally out to screen x 16, else to 400; directions 1 and
    /// 2 mirror the new one, and direction 3 brings it in from 400, any other from 16, 112 less
    /// when mirrored.
    /// </summary>
    private IEnumerable<bool> SwitchAlly(int who, int direction)
    {
        foreach (var w in WaitForSwitchHandshake()) yield return w;
        var incoming = who < 0 ? null : Figures(who, _enemyCombatant);
        if (incoming != null) { _allyStatusFigure = incoming.Ally; _marks.Add(BattlesceneMark.AllyFigureLoaded); }
        _allyIdle = false; bool mirrored = direction is 1 or 2;
        if (_allyPresent)
        { int target = (direction & 2) != 0 ? 16 : 400; foreach (var w in SlideAlly(target - AllyRest)) yield return w; }
        _allyWindow = false; _allyStatusKind = 0; _marks.Add(BattlesceneMark.AllyStatusCleared);
        if (who < 0) { _allyPresent = false; _allyIdle = false; _allyDissolve = 0; _allyShown = 0; _allyCombatant = null;
            _allyWindow = false; _allyWindowCombatant = null; _hasGround = false; SwitchDone(); yield break; }
        // Only the ally parts of the graphics are replaced; background and enemy stay.
        var g = incoming!; _g = _g with { Ally = g.Ally, AllyPalette = g.AllyPalette, Weapon = g.Weapon, Ground = g.Ground, AllyStatic = g.AllyStatic };
        _allyCombatant = who; _allyMirrored = mirrored;
        _allyWindowCombatant = who; _hasGround = _g.Ground != null;
        if (Live.TryGetValue(who, out var switched)) { _allyHp = switched.Hp; _allyMp = switched.Mp; }
        foreach (var w in Wait(2)) yield return w;
        ResetAlly(who); _allyPresent = true;
        // Mirroring is set before AllyRest is read, so the offset uses the new rest. Direction 3,
        // unmirrored: 400 - 264 = 136, which SlideAlly brings to 0 in eight steps of 16 and a last
        // step of 8.
        int spawn = (direction == 3 ? 400 : 16) - (mirrored ? 112 : 0); _allyX = spawn - AllyRest; PlaceAllyAfresh(); _allyY = 0;
        // Two frames pass with the ally in place before its window and status return.
        if (_hasGround) _groundX = _allyX; yield return true; yield return true;
        _allyWindow = true; _allyWindowLeft = mirrored; _allyStatusKind = StatusKind(StatusNow(who, Battle.StatusEffects.None), true);
        _marks.Add(BattlesceneMark.AllyStatusApplied);
        foreach (var w in SlideAlly(0)) yield return w;
        _allyIdle = true; _marks.Add(BattlesceneMark.AllySwitchedIn); SwitchDone();
    }

    /// <summary>
    /// Rebuilds the idle frame slots, weapon offsets, idle speed and hit points for the new ally;
    /// speed and counter follow the same rules as ApplyAllyStatus, starting from the figure's own
    /// speed.
    /// </summary>
    private void ResetAlly(int who)
    {
        _allyShown = 0; _allySets[0] = 0; _allySets[1] = _g.Ally!.Frames.Length > 1 && !_g.AllyStatic ? 1 : 0;
        if (_g.Weapon is var (_, _, idle)) { _weaponIdle1 = (idle.Frame, idle.Layer, idle.X, idle.Y); _weaponIdle2 = (idle.AlternateX, idle.AlternateY); _weaponNow = _weaponIdle1; }
        _weaponInIdle = true;
        _allySpeed = _g.Ally!.AnimationSpeed; _allyCounter = _allySpeed;
        var status = StatusNow(who, Battle.StatusEffects.None); if (status.Boost != 0) _allySpeed >>= 1; if (status.Slow != 0) _allySpeed <<= 1;
        if (status.Sleep != 0 || status.Stun) _allyCounter = -1;
        if (Live.TryGetValue(who, out var switched)) { _allyHp = switched.Hp; _allyMp = switched.Mp; }
    }

    /// <summary>
    /// Each frame moves _allyX one Step while the drawn position shows its value from before the
    /// step. With ground, the ground holds still for the first frame, then takes the ally's
    /// position from one frame earlier. The loop stops within 2 pixels of the target, and the
    /// ground snaps to the ally's final place.
    /// </summary>
    private IEnumerable<bool> SlideAlly(int target)
    {
        _allyMoving = true; int lag = _hasGround ? 1 : 0; int pending = _allyX;
        while (Math.Abs(target - _allyX) > 2) { _allyViewX = _allyX; _allyX += Step(_allyX, target); if (_hasGround) { if (lag > 0) lag--; else _groundX = pending; pending = _allyX; } yield return true; }
        _allyMoving = false; _allyViewX = _allyX;
        if (_hasGround) _groundX = _allyX;
    }

    /// <summary>
    /// Moves up to 16 toward the target and stops within 2: from 136 toward 0 it gives -16; from 8
    /// it gives -8.
    /// </summary>
    private static int Step(int at, int target) { int d = target - at; return Math.Abs(d) <= 2 ? 0 : Math.Sign(d) * Math.Min(16, Math.Abs(d)); }

    /// <summary>
    /// A negative who removes the enemy. The old enemy leaves for 8 frames while the background
    /// pans 32 a frame. The new one starts at -144 (direction 3 or more) or 240 and walks to 0, or
    /// to 96 when mirrored (directions 1 and 2). The background pans back over the first 8 frames,
    /// and the enemy keeps walking until a step is 0.
    /// </summary>
    private IEnumerable<bool> SwitchEnemy(int who, int direction, int? backgroundCombatant = null)
    {
        foreach (var w in WaitForSwitchHandshake()) yield return w;
        _backgroundX = 0; _backgroundScrollY = 0; Array.Clear(_enemyPlaneRows); _enemyIdle = false;
        int? allyTone = _allyCombatant ?? backgroundCombatant; int? enemyTone = who < 0 ? null : who;
        var incoming = Figures(allyTone, enemyTone);
        // The callback may force direction 4 for a new background: leave to the left and enter
        // from -144.
        if (_o.BackgroundSwitchesEnemy?.Invoke(incoming.Background.Index) == true) direction = 4;
        bool left = (direction & 2) == 0; int pan = left ? -32 : 32, depart = left ? -144 : 240;
        if (_enemyCombatant != null) _enemyWindow = false;
        for (int i = 0; i < 8; i++) { _enemyX += EnemyStep(depart); _backgroundX += pan; yield return true; }
        _enemyStatusKind = 0; _marks.Add(BattlesceneMark.EnemyStatusCleared);
        // With no enemy the background still changes and the enemy palette is set to 0.
        if (who < 0) { _g = _g with { Background = incoming.Background, Enemy = null, EnemyPalette = 0 };
            _enemyPresent = false; _enemyCombatant = null; _enemyDissolve = 0; _enemyShown = 0; }
        else
        {
            _g = _g with { Background = incoming.Background, Enemy = incoming.Enemy, EnemyPalette = incoming.EnemyPalette, EnemyStatic = incoming.EnemyStatic };
            _enemyStatusFigure = incoming.Enemy; _marks.Add(BattlesceneMark.EnemyFigureLoaded);
            _enemyCombatant = who; _enemyPresent = true; _enemyMirrored = direction is 1 or 2;
            ResetEnemy(who); _marks.Add(BattlesceneMark.EnemyStatusApplied);
            // The stage gets the new enemy sprite so later spells use it.
            if (_stage != null) _stage.EnemySprite = _g.Enemy!.Index;
            _enemyX = direction >= 3 ? -144 : 240; _enemyY = 0;
        }
        yield return true;
        int target = direction is 1 or 2 ? 96 : 0; int panBack = direction >= 3 ? 32 : -32;
        // The background offset grows in steps of 32 up to plus or minus 256 while the enemy walks
        // in.
        for (int i = 0; i < 8; i++) { _enemyX += EnemyStep(target); _backgroundX = panBack * (i + 1); yield return true; }
        while (true) { int step = EnemyStep(target); _enemyX += step; yield return true; if (step == 0) break; }
        _backgroundX = 0; yield return true;
        if (_enemyPresent) { _enemyShown = 0; _enemyIdle = true; _marks.Add(BattlesceneMark.EnemySwitchedIn);
            if (Live.TryGetValue(_enemyCombatant!.Value, out var hp)) { _enemyHp = hp.Hp; _enemyMp = hp.Mp; }
            _enemyWindow = true; _enemyWindowCombatant = who; _enemyWindowLeft = !_enemyMirrored; }
        // Flags the enemy for PutEnemyBack whether or not one arrived.
        _enemyMovedBySwitch = true; SwitchDone();
    }

    private void ResetEnemy(int who)
    {
        _enemyShown = 0; _enemySets[0] = 0; _enemySets[1] = _g.Enemy!.Frames.Length > 1 && !_g.EnemyStatic ? 1 : 0;
        _enemySpeed = _g.Enemy.AnimationSpeed; _enemyCounter = _enemySpeed;
        var status = StatusNow(who, Battle.StatusEffects.None); if (status.Boost != 0) _enemySpeed >>= 1; if (status.Slow != 0) _enemySpeed <<= 1;
        if (status.Sleep != 0 || status.Stun) _enemyCounter = -1;
        _enemyStatusKind = StatusKind(status, false);
    }

    /// <summary>
    /// Same rule as Step, measured from _enemyX: from 240 to 0 it walks 16 a frame for 15 frames.
    /// </summary>
    private int EnemyStep(int target) { int d = target - _enemyX; return Math.Abs(d) <= 2 ? 0 : Math.Sign(d) * Math.Min(16, Math.Abs(d)); }

    /// <summary>
    /// Throws when there is no figure source or it returns null.
    /// </summary>
    private BattlesceneGraphics Figures(int? ally, int? enemy) =>
        _o.Figures?.Invoke(ally, enemy) ?? throw new NotSupportedException("The scene switches figures and no figure source was given.");

    /// <summary>
    /// Plays only on a present side; a combatant that is on neither shown side plays nothing. A
    /// frame whose low sprite nibble is 15 keeps the drawn picture; any other waits 2 frames (ally)
    /// or 5 (enemy), loads into the hidden slot and adds one frame to its duration.
    /// </summary>
    private IEnumerable<bool> Animation(Animate a)
    {
        int side = Side(a.Combatant);
        if (side == 1 && _allyPresent)
        {
            _actorToMakeIdle = 1; _allyIdle = false; _allyOutsideAnimation = false; var animation = _animations.Ally(a.Type, _g.Ally!.Index, _g.Weapon?.Sprite.Index ?? -1);
            // Type 1 dodges here only with ground under an unmirrored ally; the dodge runs before
            // the frames when the computed index is negative, else at that frame index.
            _weaponInIdle = false; bool dodging = a.Type == 1 && _hasGround && !_allyMirrored;
            // A spell start frame of 0 starts the spell before the first frame; otherwise it
            // starts at index SpellStartFrame - 2, so 4 starts it after placing frame index 2.
            int spell = SpellOf(a, animation.Header), spellAt = animation.Header.SpellStartFrame == 0 ? -1 : animation.Header.SpellStartFrame - 2;
            if (dodging && spellAt < 0) foreach (var w in Dodge(1)) yield return w;
            if (spell != 0 && animation.Header.SpellStartFrame == 0) foreach (var w in SpellSetup(spell)) yield return w;
            int index = 0;
            foreach (var f in animation.Played)
            {
                bool load = (f.Sprite & 15) != 15;
                if (load) foreach (var w in Wait(2)) yield return w;
                if (load) LoadAllyFrame(f.Sprite & 15);
                _allyX = f.X; PlaceAllyAfresh(); _allyY = f.Y;
                _weaponNow = (f.WeaponFrame, f.WeaponLayer, f.WeaponX, f.WeaponY);
                if (dodging && index == spellAt) foreach (var w in Dodge(1)) yield return w;
                if (spell != 0 && animation.Header.SpellStartFrame != 0 && index == animation.Header.SpellStartFrame - 2) foreach (var w in SpellSetup(spell)) yield return w;
                index++; foreach (var w in Wait((load ? 1 : 0) + f.Duration)) yield return w;
            }
            // The header can make the step wait for the spell to wind down before it ends.
            if (animation.Header.EndsWithSpellAnimation) foreach (var w in EndSpell()) yield return w;
        }
        else if (side == 2 && _enemyPresent)
        {
            _actorToMakeIdle = 2; _enemyIdle = false; _enemyOutsideAnimation = false; var animation = _animations.Enemy(a.Type, _g.Enemy!.Index);
            // For an enemy, figure index 53 and mirrored enemies do not dodge.
            bool dodging = a.Type == 1 && _g.Enemy.Index != 53 && !_enemyMirrored;
            // Enemy spells start one index later than the ally's: SpellStartFrame - 1, where a
            // start of 0 gives -1, meaning before the frames.
            int spell = SpellOf(a, animation.Header), spellAt = animation.Header.SpellStartFrame - 1;
            if (dodging && spellAt < 0) foreach (var w in Dodge(2)) yield return w;
            if (spell != 0 && animation.Header.SpellStartFrame == 0) foreach (var w in SpellSetup(spell)) yield return w;
            int index = 0;
            foreach (var f in animation.Frames)
            {
                bool load = (f.Sprite & 15) != 15;
                if (load) foreach (var w in Wait(5)) yield return w;
                if (load) LoadEnemyFrame(f.Sprite & 15);
                _enemyX = f.X; _enemyY = f.Y;
                if (dodging && index == spellAt) foreach (var w in Dodge(2)) yield return w;
                if (spell != 0 && animation.Header.SpellStartFrame != 0 && index == spellAt) foreach (var w in SpellSetup(spell)) yield return w;
                index++; foreach (var w in Wait((load ? 1 : 0) + f.Duration)) yield return w;
            }
            if (animation.Header.EndsWithSpellAnimation) foreach (var w in EndSpell()) yield return w;
        }
    }

    /// <summary>
    /// Starts a spell only when the stage is idle (Toggle 0) and SpellAnimations creates an
    /// animation for it. These four animation types flag the enemy for PutEnemyBack. During setup,
    /// a summon start removes the ally and remembers it before the setup frame continues.
    /// </summary>
    private IEnumerable<bool> SpellSetup(int spell)
    {
        var stage = _stage!; if (stage.Toggle != 0) yield break;
        var animation = SpellAnimations.Create(spell, stage); if (animation == null) yield break;
        _spell = animation; SpellsPlayed++;
        bool returnsEnemy = animation is DaoAnimation or ApolloAnimation or NeptunAnimation or DesoulAnimation;
        if (returnsEnemy) _enemyMovedBySpell = true;
        foreach (var w in animation.Setup()) { if (stage.TakeInvocationStart()) { _allyBeforeInvocation = _allyCombatant; foreach (var x in SwitchAlly(-1, 0)) yield return x; } yield return w; }
    }

    /// <summary>
    /// Does nothing unless a switch, healing or spell moved the enemy; then it clears the flags and
    /// resets the enemy to 0, or 96 when mirrored, with no tremble.
    /// </summary>
    private void PutEnemyBack()
    {
        if (!_enemyMovedBySwitch && !_enemyMovedByHealing && !_enemyMovedBySpell) return;
        _enemyMovedBySwitch = _enemyMovedByHealing = _enemyMovedBySpell = false;
        _enemyX = _enemyMirrored ? 96 : 0; _enemyY = 0; _enemyTremble = 0; _marks.Add(BattlesceneMark.EnemyPutBack);
    }

    /// <summary>
    /// Sets state 2, which makes UpdateSpell zero the countdown, and waits frame by frame until the
    /// animation turns Toggle off; then clears the tint.
    /// </summary>
    private IEnumerable<bool> EndSpell()
    {
        if (_stage is not { } spell) yield break;
        spell.State = 2; while (spell.Toggle != 0) yield return true;
        spell.Tint = SpellTint.None;
    }

    /// <summary>
    /// Without a stage: one frame, then dust and a sound, then 15 frames of pending shifts on the
    /// dodging side alternating -1 and +1. With a busy stage, nothing. Otherwise the dust is drawn
    /// as stage sprite 38 with tileset 10.
    /// </summary>
    private IEnumerable<bool> Dodge(int side)
    {
        var spell = _stage;
        if (spell == null)
        {
            yield return true; _dust = true; _sounds.Add(DodgeSound());
            for (int count = 1; count <= 15; count++) { yield return true;
                int speed = (count & 1) == 0 ? 1 : -1;
                if (side == 1) _allyPendingX = speed; else _enemyPendingX = speed; }
            _dust = false; yield break;
        }
        if (spell.Toggle != 0) yield break;
        spell.VariationByte = side == 2 ? 184 : 56; spell.ClearSlots();
        spell.Tileset = _o.SpellTilesets!(10);
        foreach (var w in Wait(11)) yield return w;
        int dustY = DodgeDust.DustY(spell); DodgeDust.Construct(spell); yield return true;
        _dust = true; _sounds.Add(DodgeSound());
        // Word 2 of slot 0 counts 5 frames per phase and word 0 counts frames; while word 0 is odd
        // the dust shows and the figure moves -1, while even it is hidden and the figure moves +1.
        // After three phases (15 frames) the dust ends; between phases its tile advances by 4.
        int phase = 0; spell.SetWord(0, 2, 5);
        while (true)
        {
            yield return true;
            spell.AddWord(0, 0, 1); bool shown = (spell.Word(0, 0) & 1) != 0;
            spell.SetY(38, shown ? dustY : 1); int speed = shown ? -1 : 1;
            if (side == 1) _allyPendingX = speed; else _enemyPendingX = speed;
            spell.AddX(38, spell.Mirrored ? -1 : 1);
            spell.AddWord(0, 2, -1); if (spell.Word(0, 2) != 0) continue;
            spell.SetWord(0, 2, 5); if (++phase >= 3) break; spell.AddTile(38, 4);
        }
        spell.ClearSprites(); spell.ClearSlots();
        _dust = false;
    }

    private static SoundCommand DodgeSound() => SoundCommand.FromWord(98);

    /// <summary>
    /// Four flashes of 4 frames lit and 3 dark (without a stage the frames still pass), one frame,
    /// then 14 steps of two frames each shifting the rows CutOff covers. Clearing the moved flags
    /// afterwards keeps PutEnemyBack from returning the enemy.
    /// </summary>
    private IEnumerable<bool> CutOffSetup()
    {
        var spell = _stage;
        _enemyIdle = false;
        MdColor color = new(0xEEE);
        for (int i = 0; i < 4; i++)
        {
            if (spell != null) spell.Flash = color;
            foreach (var w in Wait(4)) yield return w;
            if (spell != null) spell.Flash = null;
            foreach (var w in Wait(3)) yield return w;
        }
        yield return true;
        for (int counter = 2; counter < 16; counter++)
        {
            int offset = CutOff.Displacement(counter);
            for (int row = 0; row < _enemyPlaneRows.Length; row++) { int line = 48 + 8 * row; if (CutOff.Covers(line)) _enemyPlaneRows[row] = offset * CutOff.Sign(line); }
            yield return true; yield return true;
        }
        yield return true;
        _enemyMovedBySwitch = _enemyMovedByHealing = _enemyMovedBySpell = false;
    }

    /// <summary>
    /// Writes the frame into the slot not drawn, then flips to it; frames past the end clamp to the
    /// last one, so 5 on a 3-frame figure loads 2.
    /// </summary>
    private void LoadAllyFrame(int frame) { int next = _allyShown ^ 1; _allySets[next] = Math.Min(frame, _g.Ally!.Frames.Length - 1); _allyShown = next; }
    private void LoadEnemyFrame(int frame) { int next = _enemyShown ^ 1; _enemySets[next] = Math.Min(frame, _g.Enemy!.Frames.Length - 1); _enemyShown = next; }

    /// <summary>
    /// When the ally was removed for a summon and this is that ally, the summon is ended and the
    /// ally brought back before idling.
    /// </summary>
    private IEnumerable<bool> Idle(int combatant)
    {
        if (_allyCombatant == null && _allyBeforeInvocation == combatant && _stage?.Invocation != null)
            foreach (var w in EndInvocation()) yield return w;
        if (BattlefieldGrid.IsEnemy(combatant)) foreach (var w in IdleEnemy()) yield return w;
        else foreach (var w in IdleAlly()) yield return w;
    }

    private IEnumerable<bool> EndInvocation()
    {
        var spell = _stage!; foreach (var w in EndSpell()) yield return w;
        StartFade(2, 1, 3, 3); while (_fadeActive) yield return true; spell.ClearInvocation();
        int who = _allyBeforeInvocation!.Value; _allyBeforeInvocation = null;
        foreach (var w in SwitchAlly(who, 3)) yield return w; _levels[0] = 0;
    }

    /// <summary>
    /// Waits 2 frames, puts the weapon back to idle and the ally at rest, then waits the idle speed
    /// plus 2, reloads and waits 1. The two loads depend on the shown slot so that either way slot
    /// 0 ends with frame 0 and slot 1 with the second idle frame: from slot 0, the first load puts
    /// the second frame in slot 1 and the next puts 0 in slot 0.
    /// </summary>
    private IEnumerable<bool> IdleAlly()
    {
        if (!_allyPresent) yield break;
        _allyIdle = false; ApplyAllyStatus(); foreach (var w in Wait(2)) yield return w;
        _weaponNow = _weaponIdle1; _weaponInIdle = true;
        LoadAllyFrame(_allyShown == 1 ? 0 : _allySecond()); _allyX = 0; _allyY = 0; PlaceAllyAfresh();
        foreach (var w in Wait(_allySpeed)) yield return w; foreach (var w in Wait(2)) yield return w;
        LoadAllyFrame(_allyShown == 1 ? 0 : _allySecond()); foreach (var w in Wait(1)) yield return w;
        _allyIdle = true; _allyOutsideAnimation = true; _marks.Add(BattlesceneMark.AllyIdled);
    }

    private int _allySecond() => _g.Ally!.Frames.Length > 1 && !_g.AllyStatic ? 1 : 0;

    /// <summary>
    /// Like IdleAlly with 5-frame waits around the loads, but the loads ignore the shown slot, so
    /// the two idle frames may end in either slot; idle flipping alternates them either way.
    /// </summary>
    private IEnumerable<bool> IdleEnemy()
    {
        if (!_enemyPresent) yield break;
        _enemyIdle = false; ApplyEnemyStatus(); foreach (var w in Wait(5)) yield return w;
        LoadEnemyFrame(0); _enemyX = 0; _enemyY = 0;
        foreach (var w in Wait(_enemySpeed)) yield return w; foreach (var w in Wait(5)) yield return w;
        LoadEnemyFrame(_g.Enemy!.Frames.Length > 1 && !_g.EnemyStatic ? 1 : 0); foreach (var w in Wait(1)) yield return w;
        _enemyIdle = true; _enemyOutsideAnimation = true; _marks.Add(BattlesceneMark.EnemyIdled);
    }

    /// <summary>
    /// Hit points are recorded first so later switches read them. While the stage holds reactions
    /// it waits, and if it held, two more frames pass. An instant reaction only dissolves at 0 HP.
    /// Otherwise the side shakes for 12 frames with a flash, then returns, waits a frame and idles,
    /// dissolving at 0 HP.
    /// </summary>
    private IEnumerable<bool> Reaction(React r)
    {
        int side = Side(r.Combatant);
        Live[r.Combatant] = (r.Hp, r.Mp);
        bool holdsMessage = _stage is { ReactionHold: true };
        while (_stage is { ReactionHold: true }) yield return true;
        int holdFrames = holdsMessage ? 2 : 0;
        TakeStatus(r.Combatant, r.Status);
        if (side == 1 && _allyPresent)
        { _allyHp = r.Hp; _allyMp = r.Mp; foreach (var w in Wait(holdFrames)) yield return w;
            if (r.Instant) { if (r.Hp == 0) foreach (var w in DissolveAlly()) yield return w; }
            else
            {
                if (r.Sound is { } sound) _sounds.Add(sound); _allyIdle = false; _weaponInIdle = true;
                int cx = _enemyX, cy = _enemyY; StartFade(FlashQuickly1, 1, 1, 2); _shaking = true;
                for (int n = 0; n < 12; n++)
                {
                    // Each offset is (Jitter(5) - 2) * 2, so a jitter of 0 gives -4 and 4 gives 4;
                    // the background scrolls by dy while figures, ground and window move by -dy.
                    int dx = (_o.Jitter(5) - 2) * 2, dy = (_o.Jitter(5) - 2) * 2; _shakeSide = 1; _shakeX = dx; _shakeY = dy;
                    _backgroundX = dx; _backgroundScrollY = dy; _enemyX = cx + dx; _enemyY = cy - dy; _allyX = dx; PlaceAllyAfresh(); _allyY = -dy; _groundX = dx; _groundY = -dy; _shiftY = -dy; yield return true;
                }
                // Ally and ground return to 0, not to where they were; the enemy returns to its
                // saved place.
                _backgroundX = 0; _backgroundScrollY = 0; _enemyX = cx; _enemyY = cy; _allyX = 0; _allyY = 0; PlaceAllyAfresh(); _groundX = 0; _groundY = 0; _shiftY = 0; _shaking = false; EndFlash();
                yield return true;
                _allyIdle = true; if (r.Hp == 0) foreach (var w in DissolveAlly()) yield return w;
            }
        }
        else if (side == 2 && _enemyPresent)
        {
            _enemyMovedByHealing = false; _enemyHp = r.Hp; _enemyMp = r.Mp; foreach (var w in Wait(holdFrames)) yield return w;
            if (r.Instant) { if (r.Hp == 0) foreach (var w in DissolveEnemy()) yield return w; }
            else
            {
                if (r.Sound is { } sound) _sounds.Add(sound); _enemyIdle = false; int cx = _enemyX, cy = _enemyY; StartFade(FlashQuickly1, 2, 1, 2); _shaking = true;
                for (int n = 0; n < 12; n++)
                {
                    int dx = (_o.Jitter(7) - 3) * 2, dy = (_o.Jitter(7) - 3) * 2; _shakeSide = 2; _shakeX = dx; _shakeY = dy;
                    _enemyX = cx + dx; _enemyY = cy - dy; yield return true;
                }
                _enemyX = cx; _enemyY = cy; _shaking = false; EndFlash(); yield return true;
                _enemyIdle = true; if (r.Hp == 0) foreach (var w in DissolveEnemy()) yield return w;
            }
        }
    }

    /// <summary>
    /// Stops the flash early: flash lines go back to level 0 and the fade speed returns to three
    /// frames.
    /// </summary>
    private void EndFlash()
    {
        _fadeActive = false;
        for (int i = 0; i < 4; i++) if ((_fadeLines & (1 << i)) != 0) _levels[i] = 0;
        _fadeMax = 3;
        _flashOn = _flashPending = false;
        if (_stage?.Tint is { } tint && tint != SpellTint.None) _retint = 0;
    }

    /// <summary>
    /// Eight dissolve steps of two frames, 16 frames in all; snapshots keep drawing the figure
    /// while the dissolve is above 0, then the side is empty.
    /// </summary>
    private IEnumerable<bool> DissolveAlly()
    {
        _allyIdle = false; _allyStatusKind = 0; _marks.Add(BattlesceneMark.AllyStatusCleared);
        for (int step = 1; step <= 8; step++) { _allyDissolve = step; foreach (var w in Wait(2)) yield return w; }
        _allyPresent = false; _allyDissolve = 0; _allyCombatant = null;
    }

    private IEnumerable<bool> DissolveEnemy()
    {
        _enemyIdle = false; _enemyStatusKind = 0; _marks.Add(BattlesceneMark.EnemyStatusCleared);
        for (int step = 1; step <= 8; step++) { _enemyDissolve = step; foreach (var w in Wait(2)) yield return w; }
        _enemyPresent = false; _enemyDissolve = 0; _enemyCombatant = null;
    }

    /// <summary>
    /// Waits 2^(7 - speed) + 1 frames, 33 at speed 2, which any button can cut short. It then hides
    /// the windows of sides still holding a combatant and fades all lines out with setting 2. The
    /// last snapshot makes Frame report Finished.
    /// </summary>
    private IEnumerable<bool> Exit()
    {
        Exiting = true;
        foreach (var w in WaitUnlessHeld((1 << (7 - _o.MessageSpeed)) + 1, SceneWait.AnyButton)) yield return w;
        if (_allyCombatant != null) _allyWindow = false; if (_enemyCombatant != null) _enemyWindow = false;
        foreach (var w in Wait(0)) yield return w;
        StartFade(2, 15, 3, 3); while (_fadeActive) yield return true;
        _finished = true; _frame = Snapshot();
    }
}
