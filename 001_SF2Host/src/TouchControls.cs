/*
 * Turns touches on an on-screen pad into named input actions: a child PadView receives screen
 * touch and drag events and forwards them here, hit-testing maps a position to a D-pad rectangle
 * or round button, and Press/Release track which touch holds which control while
 * reference-counting each action so only the first press and last release are injected. A redraw
 * after every change lets Draw shade held controls from the same touch map. Tests inject synthetic
 * touches at window positions computed from the layout, then release them. Setup must run first,
 * because it creates the view that input, redraws and drawing use.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace SF2.Host
{
    /// <summary>
    /// A real gamepad for a device with a screen: a four-way pad on the left of the game view, the three
    /// attack buttons on the right and a start button between them.  They are plain controls, not emulated
    /// mouse or keyboard input, so they work on a phone, on a touch monitor and under synthetic test touches.
    ///
    /// The layout is expressed in the game view's own coordinates; test touches are mapped into the window.
    /// </summary>
    public partial class TouchControls : CanvasLayer
    {
        /// <summary>
        /// Size of the game view the layout rectangles and centres are written in; WindowPoint
        /// scales from this size.
        /// </summary>
        public const int ViewWidth = 256;
        public const int ViewHeight = 224;

        // Faint fills and strokes only. The pad has to stay usable without hiding the game.
        private const float FillAlpha = 0.28f;
        private const float PressedAlpha = 0.55f;
        private const float OutlineAlpha = 0.7f;

        /// <summary>
        /// Each direction is an 18-unit square around a gap centred near (34, 180); hit tests check
        /// these in order before the round buttons.
        /// </summary>
        private static readonly (string Name, string Action, Rect2 Rect)[] Dpad =
        {
            ("UP", "sf2_up", new Rect2(25, 152, 18, 18)),
            ("DOWN", "sf2_down", new Rect2(25, 190, 18, 18)),
            ("LEFT", "sf2_left", new Rect2(6, 171, 18, 18)),
            ("RIGHT", "sf2_right", new Rect2(44, 171, 18, 18)),
        };

        /// <summary>
        /// Circle hit areas; C is slightly larger and START sits at the horizontal middle of the
        /// 256-wide view.
        /// </summary>
        private static readonly (string Name, string Action, Vector2 Centre, float Radius)[] Buttons =
        {
            ("A", "sf2_a", new Vector2(194, 207), 12),
            ("B", "sf2_b", new Vector2(220, 192), 12),
            ("C", "sf2_c", new Vector2(243, 174), 14),
            ("START", "sf2_start", new Vector2(128, 212), 11),
        };

        /// <summary>
        /// False until Setup runs; Touch and Drag ignore every event while it is false.
        /// </summary>
        public bool Enabled { get; private set; }

        // ---- user input ------------------------------------------------------------------------

        private readonly Dictionary<int, string> _touches = new();      // touch index -> control name
        /// <summary>
        /// An action is sent pressed when its count goes from 0 to 1 and released when it falls
        /// back to 0. For example, two fingers on A send one press, and lifting one of them sends
        /// nothing.
        /// </summary>
        private readonly Dictionary<string, int> _held = new();         // action -> number of touches holding it
        private readonly Dictionary<string, int> _presses = new();      // control name -> presses, for the report
        private readonly List<int> _testTouches = new();
        /// <summary>
        /// Each PressByTest takes the next value, so every synthetic touch has an index of its own.
        /// </summary>
        private int _nextTestIndex = 1000;

        /// <summary>
        /// Lists every control with its press count in layout order, D-pad first, for example "up
        /// 0, down 0, left 0, right 0, a 2, b 0, c 0, start 1"; controls never pressed report 0.
        /// </summary>
        public string Report() =>
            string.Join(", ", Dpad.Select(c => c.Name).Concat(Buttons.Select(b => b.Name))
                .Select(name => $"{name.ToLowerInvariant()} {_presses.GetValueOrDefault(name)}"));

        private PadView _view = null!;

        public void Setup()
        {
            // Layer 20 puts the pad above canvas layers with lower numbers, so it draws over the
            // game.
            Layer = 20;
            // Ignore keeps the full-window view from taking mouse GUI events; touches reach it
            // through _Input instead.
            _view = new PadView { Controls = this, MouseFilter = Control.MouseFilterEnum.Ignore };
            _view.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(_view);
            Enabled = true;
            _view.QueueRedraw();
        }

        // ---- geometry ---------------------------------------------------------------------------

        private static Vector2 WindowPoint(Vector2 logical, Vector2 window, Vector2 content)
        {
            // Letterboxed fit: the smaller ratio keeps the aspect. With a 1280x720 window the
            // scale is 720/224 ≈ 3.214, the content is about 822.9 wide and the left margin is
            // about 228.6, so the START centre (128, 212) maps to about (640, 681.4).
            var scale = Mathf.Min(window.X / content.X, window.Y / content.Y);
            return (window - content * scale) * 0.5f + logical * scale;
        }

        private Vector2 WindowPoint(Vector2 logical)
            => WindowPoint(logical, (Vector2)GetWindow().Size, new Vector2(ViewWidth, ViewHeight));

        private static bool IsDirection(string name) => Dpad.Any(d => d.Name == name);

        private static Vector2 CentreOf(string name)
            => IsDirection(name) ? Dpad.First(d => d.Name == name).Rect.GetCenter()
                : Buttons.First(b => b.Name == name).Centre;

        /// <summary>
        /// The first circle whose radius contains the point wins, checked in Buttons order.
        /// </summary>
        private static (string Name, string Action, Vector2 Centre, float Radius)? ButtonAt(Vector2 point)
        {
            foreach (var button in Buttons)
                if (point.DistanceTo(button.Centre) <= button.Radius) return button;
            return null;
        }

        private static string? ControlAt(Vector2 point)
        {
            foreach (var d in Dpad)
                if (d.Rect.HasPoint(point)) return d.Name;
            return ButtonAt(point)?.Name;
        }

        private static string ActionOf(string name)
            => IsDirection(name) ? Dpad.First(d => d.Name == name).Action
                : Buttons.First(b => b.Name == name).Action;

        private static void SendAction(string action, bool pressed)
            => ScriptedInput.Inject(new InputEventAction { Action = action, Pressed = pressed });

        // ---- press / release ---------------------------------------------------------------------

        // A control is reference counted, so a D-pad direction held by a finger survives the button
        // next to it being tapped. Each transition is logged.
        private void Press(int index, string name)
        {
            // When an index is reused without a release, the old control is released first so its
            // count cannot leak.
            if (_touches.ContainsKey(index)) Release(index);
            _touches[index] = name;
            // Counted per control name on every press, including re-presses from sliding across
            // the D-pad.
            _presses[name] = _presses.GetValueOrDefault(name) + 1;

            var action = ActionOf(name);
            if (_held.GetValueOrDefault(action) == 0) SendAction(action, true);
            _held[action] = _held.GetValueOrDefault(action) + 1;
            GD.Print($"TOUCH {name.ToLowerInvariant()} pressed ({action})");
            _view.QueueRedraw();
        }

        private void Release(int index)
        {
            // An unknown index is ignored, so a repeated release cannot drive a count below zero.
            if (!_touches.Remove(index, out var name)) return;
            var action = ActionOf(name);
            var count = _held.GetValueOrDefault(action) - 1;
            if (count <= 0)
            {
                _held.Remove(action);
                SendAction(action, false);
            }
            else _held[action] = count;

            GD.Print($"TOUCH {name.ToLowerInvariant()} released");
            _view.QueueRedraw();
        }

        private void ReleaseAll()
        {
            // A snapshot of the keys is taken because Release removes entries from _touches while
            // looping.
            foreach (var index in _touches.Keys.ToArray()) Release(index);
            _testTouches.Clear();
        }

        /// <summary>
        /// Synthetic press and release of a control, in the window's coordinates, so the test drives the
        /// genuine touch path from a real window position rather than injecting actions behind it.
        /// </summary>
        public void PressByTest(string name)
        {
            // Names must match a control exactly, case included, for example "UP" or "START".
            if (!IsDirection(name) && Buttons.All(b => b.Name != name))
                throw new ArgumentException("T:" + name + " is not an on-screen control.");

            var index = _nextTestIndex++;
            // The index is recorded before injection so ReleaseTestTouches can lift it even if the
            // touch missed every control.
            _testTouches.Add(index);
            ScriptedInput.Inject(new InputEventScreenTouch
            {
                Index = index, Position = WindowPoint(CentreOf(name)), Pressed = true,
            });
        }

        public void ReleaseTestTouches()
        {
            foreach (var index in _testTouches.ToArray())
            {
                // A test touch still held is released at its control's centre; one that is no
                // longer tracked is released at the origin, which Touch then ignores.
                var position = _touches.TryGetValue(index, out var name) ? WindowPoint(CentreOf(name)) : Vector2.Zero;
                ScriptedInput.Inject(new InputEventScreenTouch { Index = index, Position = position, Pressed = false });
            }
            _testTouches.Clear();
            // Any touch still held after the synthetic releases, real ones included, is dropped
            // along with its action.
            if (_touches.Count > 0) ReleaseAll();
        }

        // ---- touch handling ------------------------------------------------------------------------

        private void Touch(InputEventScreenTouch touch)
        {
            if (!Enabled) return;
            if (touch.Pressed)
            {
                var name = ControlAt(touch.Position);
                if (name is not null)
                {
                    Press(touch.Index, name);
                    // Only touches that land on a control are consumed; others pass on to the rest
                    // of the viewport.
                    GetViewport().SetInputAsHandled();
                }
            }
            else if (_touches.ContainsKey(touch.Index))
            {
                Release(touch.Index);
                GetViewport().SetInputAsHandled();
            }
        }

        private void Drag(InputEventScreenDrag drag)
        {
            // Only a touch that currently holds a direction is followed; buttons stay held
            // wherever the finger moves.
            if (!Enabled || !_touches.TryGetValue(drag.Index, out var held) || !IsDirection(held)) return;

            // Sliding onto another direction re-aims the pad without lifting the finger.
            var (name, _, _) = Dpad.FirstOrDefault(d => d.Rect.HasPoint(drag.Position));
            // FirstOrDefault on the tuple array yields a default tuple whose Name is null, meaning
            // the finger left every direction, so the direction is released.
            if (name is null) Release(drag.Index);
            else if (name != held)
            {
                // Release then Press re-aims the pad, sending the old action's release before the
                // new action's press.
                Release(drag.Index);
                Press(drag.Index, name);
            }
        }

        public override void _ExitTree() => ReleaseAll();

        public override void _Notification(int what)
        {
            // Losing focus or pausing clears every touch, so no action stays pressed while the app
            // cannot receive the matching release.
            if (what == NotificationWMWindowFocusOut || what == NotificationApplicationPaused
                || what == NotificationApplicationFocusOut)
                ReleaseAll();
        }

        // ---- drawing ---------------------------------------------------------------------------------

        private partial class PadView : Control
        {
            public TouchControls Controls = null!;

            /// <summary>
            /// Touch events are taken in _Input, before GUI handling, and passed to the owner,
            /// which may mark them handled.
            /// </summary>
            public override void _Input(InputEvent @event)
            {
                switch (@event)
                {
                    case InputEventScreenTouch touch: Controls.Touch(touch); break;
                    case InputEventScreenDrag drag: Controls.Drag(drag); break;
                }
            }

            public override void _Draw() => Controls.Draw();
        }

        private void Draw()
        {
            var idle = new Color(1, 1, 1, FillAlpha);
            var held = new Color(1, 1, 0.75f, PressedAlpha);
            var line = new Color(1, 1, 1, OutlineAlpha);
            var font = ThemeDB.FallbackFont;

            foreach (var d in Dpad)
            {
                // A control is drawn held while any touch maps to its name.
                var pressed = _touches.ContainsValue(d.Name);
                var rect = d.Rect;
                _view.DrawRect(rect, pressed ? held : idle);
                _view.DrawRect(rect, line, false, 1);

                // The direction the control points at, drawn as a small chevron.
                var centre = rect.GetCenter();
                var tip = d.Name switch
                {
                    "UP" => centre + new Vector2(0, -5),
                    "DOWN" => centre + new Vector2(0, 5),
                    "LEFT" => centre + new Vector2(-5, 0),
                    _ => centre + new Vector2(5, 0),
                };
                var half = d.Name is "UP" or "DOWN" ? new Vector2(4, 0) : new Vector2(0, 4);
                // The chevron base lies 4 units behind the centre and 4 units to each side, so
                // with the 5-unit tip it is 9 units long and 8 wide; for UP at centre (34, 161)
                // the points are (34, 156), (38, 165) and (30, 165).
                var back = centre - (tip - centre) * 0.8f;
                _view.DrawColoredPolygon(new[] { tip, back + half, back - half }, new Color(1, 1, 1, 0.8f));
            }

            foreach (var b in Buttons)
            {
                var pressed = _touches.ContainsValue(b.Name);
                _view.DrawCircle(b.Centre, b.Radius, pressed ? held : idle);
                _view.DrawArc(b.Centre, b.Radius, 0, Mathf.Tau, 32, line, 1, true);
                // The label box starts at the circle's left edge and spans its diameter so centre
                // alignment lands over the middle; the 3.5 offset lowers the baseline toward the
                // vertical centre.
                _view.DrawString(font, b.Centre + new Vector2(-b.Radius, 3.5f), b.Name,
                    alignment: HorizontalAlignment.Center, width: b.Radius * 2, fontSize: 10,
                    modulate: new Color(1, 1, 1, 0.9f));
            }
        }
    }
}
