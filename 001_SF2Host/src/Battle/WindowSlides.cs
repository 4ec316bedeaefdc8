using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

/// <summary>
/// Slides windows on and off screen. Windows requested in the same beat move as one slide
/// job. Jobs run one at a time, and a window remembers where it stopped.
/// </summary>
public sealed class WindowSlides
{
    private readonly Dictionary<string, Track> _tracks = new();
    private readonly List<Job> _queue = new();
    private readonly List<Track> _draw = new();

    /// <summary>
    /// This rises once per new track and breaks priority ties in open and paint order.
    /// </summary>
    private int _order;
    /// <summary>
    /// The last Frame's suspension, which RequestsDone and Draw also honour.
    /// </summary>
    private bool _suspended;

    /// <summary>
    /// When set, a window sounds when its open is requested, or when its close becomes
    /// certain, rather than when its slide job is queued.
    /// </summary>
    public bool SoundAtRequest { get; set; }

    /// <summary>
    /// Sounds the move once for every window that was not requested this beat and will
    /// therefore close, provided sounding at request is on.
    /// </summary>
    public void RequestsDone()
    {
        if (!SoundAtRequest || _suspended)
        {
            return;
        }

        foreach (var track in _tracks.Values)
        {
            // These are the windows the next Frame will close: they were not requested this beat,
            // are opening or open, and are not already part of a queued job.
            if (
                !track.Shown
                && track.Sound
                && !track.SoundLate
                && !track.SoundedLeave
                && track.State is State.Opening or State.Open
                && !InJob(track)
            )
            {
                track.SoundedLeave = true;
                // 65 is the window-move sound (0x41). SoundedLeave stops the close in the next
                // Frame from sounding a second time.
                OnWindowMoved?.Invoke(65);
            }
        }
    }

    /// <summary>Raised with the window-move sound (0x41).</summary>
    public Action<int>? OnWindowMoved { get; set; }

    /// <summary>True while a slide job is in flight.</summary>
    public bool Busy => _queue.Count > 0;

    /// <summary>True once the window has finished its entrance.</summary>
    public bool IsUp(string id) => _tracks.TryGetValue(id, out var track) && track.State == State.Open;

    /// <summary>
    /// True once the window is open, or when its entrance is the first queued job and
    /// completes within the next tick.
    /// </summary>
    public bool IsUpOrArriving(string id)
    {
        if (!_tracks.TryGetValue(id, out var track))
        {
            return false;
        }

        if (track.State == State.Open)
        {
            return true;
        }

        return track.State is State.Waiting or State.Opening
            && _queue.Count > 0
            && _queue[0].Opening
            && _queue[0].Tracks.Contains(track)
            && _queue[0].Age + 1 >= _queue[0].Lead + _queue[0].Length;
    }

    /// <summary>Where the window is, or null while it is still waiting to open.</summary>
    public (int X, int Y)? PositionOf(string id) =>
        _tracks.TryGetValue(id, out var track) && track.State != State.Waiting ? track.Position : null;

    /// <summary>True if any window is tracked (including still-leaving windows).</summary>
    public bool Any => _tracks.Count > 0;

    /// <summary>True if the window is tracked, in any state.</summary>
    public bool Present(string id) => _tracks.ContainsKey(id);

    /// <summary>Drops every window and queued slide without a sound.</summary>
    public void Clear()
    {
        _tracks.Clear();
        _queue.Clear();
    }

    /// <summary>
    /// Requests that a window be shown this beat. <paramref name="open"/> and
    /// <paramref name="origin"/> are the entrance's two stops, <paramref name="exit"/>
    /// chooses where a close slides to (the origin by default), <paramref name="length"/>
    /// is the slide's length in beats and <paramref name="lead"/> the beats before it moves.
    /// </summary>
    public void Show(
        string id,
        Texture2D texture,
        int priority,
        (int X, int Y) open,
        (int X, int Y) origin,
        Func<(int X, int Y)>? exit = null,
        int length = 4,
        int lead = 1,
        string? group = null,
        bool sound = true,
        bool alreadyOpen = false,
        bool soundLate = false,
        int? closeLead = null
    )
    {
        if (!_tracks.TryGetValue(id, out var track))
        {
            track = new Track
            {
                Id = id,
                Order = _order++,
                State = alreadyOpen ? State.Open : State.Waiting,
                Position = alreadyOpen ? open : origin,
                Origin = origin,
                Open = open,
            };
            _tracks[id] = track;

            // The sound plays the first time an open is requested.
            if (SoundAtRequest && sound && !soundLate && !_suspended && !alreadyOpen)
            {
                track.SoundedOpen = true;
                OnWindowMoved?.Invoke(65);
            }
        }

        // A fresh request cancels a leave sounded at request, so a later close sounds again.
        track.SoundedLeave = false;
        track.Texture = texture;
        track.Priority = priority;
        track.Group = group ?? id;
        track.ExitChooser = exit;
        track.Length = length;
        track.Lead = lead;
        track.Sound = sound;
        track.SoundLate = soundLate;
        track.CloseLead = closeLead;
        track.Shown = true;

        if (track.Open != open)
        {
            track.Open = open;

            // Already open: the window moves straight to its new stop.
            if (track.State == State.Open)
            {
                track.Position = open;
            }
        }

        // A close that has not started yet gives way to a fresh open.
        if (track.State == State.Leaving && !InJob(track))
        {
            track.State = State.Waiting;
        }
    }

    private bool InJob(Track track) => _queue.Any(j => j.Tracks.Contains(track));

    /// <summary>
    /// One heartbeat. Windows not requested since the last beat close, waiting windows
    /// open, each group as one slide job, and the first queued job advances.
    /// </summary>
    public void Frame(bool suspended)
    {
        _suspended = suspended;

        if (suspended)
        {
            // Windows stay where they are and resume once the beats run again.
            foreach (var track in _tracks.Values)
            {
                track.Shown = false;
            }

            return;
        }

        // Nothing moves when no job is queued and every window is open and requested. An empty
        // tracker also counts as at rest. Shown is still cleared, so each beat must request its
        // windows again.
        if (_queue.Count == 0 && AtRest())
        {
            foreach (var track in _tracks.Values)
            {
                track.Shown = false;
            }

            return;
        }

        var closes = new List<Track>();

        // This loop is a snapshot because waiting windows are removed from _tracks while it runs.
        foreach (var track in _tracks.Values.ToArray())
        {
            if (track.Shown)
            {
                track.Shown = false;

                continue;
            }

            if (track.State == State.Waiting)
            {
                // A window that was never re-requested before its entrance began is dropped
                // without sliding or sounding.
                _tracks.Remove(track.Id);
            }
            else if (track.State is State.Opening or State.Open && !InJob(track))
            {
                closes.Add(track);
            }
            else if (track.State == State.Opening)
            {
                AbandonOpening(track);
            }
        }

        // Every window of a group moves as one slide: closes first, highest priority first,
        // then opens by priority and request order.
        foreach (
            var group in closes.GroupBy(t => t.Group).OrderByDescending(g => g.Max(t => t.Priority))
        )
        {
            var job = new Job
            {
                Opening = false,
                Length = group.Max(t => t.Length),
                Lead = group.Min(t => t.CloseLead ?? 1),
            };

            foreach (var track in group)
            {
                track.State = State.Leaving;
                // The exit is chosen when the close is queued, not when it was requested.
                track.Exit = track.ExitChooser?.Invoke() ?? track.Origin;
                job.Tracks.Add(track);

                if (track.Sound && !track.SoundLate && !track.SoundedLeave)
                {
                    OnWindowMoved?.Invoke(65);
                }

                track.SoundedLeave = false;

                WindowMoves++;
            }

            _queue.Add(job);
        }

        foreach (
            var group in _tracks
                .Values.Where(t => t.State == State.Waiting && !InJob(t))
                .GroupBy(t => t.Group)
                .OrderBy(g => g.Min(t => t.Priority))
                .ThenBy(g => g.Min(t => t.Order))
        )
        {
            var job = new Job
            {
                Opening = true,
                Length = group.Max(t => t.Length),
                Lead = group.Max(t => t.Lead),
            };

            foreach (var track in group)
            {
                job.Tracks.Add(track);

                if (track.Sound && !track.SoundLate && !track.SoundedOpen)
                {
                    OnWindowMoved?.Invoke(65);
                }

                track.SoundedOpen = false;

                WindowMoves++;
            }

            _queue.Add(job);
        }

        Advance();
    }

    private bool AtRest()
    {
        foreach (var track in _tracks.Values)
        {
            if (!track.Shown || track.State != State.Open)
            {
                return false;
            }
        }

        return true;
    }

    private static void AbandonOpening(Track track)
    {
    }

    private void Advance()
    {
        if (_queue.Count == 0)
        {
            return;
        }

        var job = _queue[0];
        job.Age++;
        // Step stays at zero or below during the lead, which holds the window at its start. With
        // Lead 1, Age 1 gives step 0 and the window first moves at Age 2.
        var step = job.Age - job.Lead;

        foreach (var track in job.Tracks)
        {
            // A late sound plays when the slide starts to move.
            if (track.SoundLate && track.Sound && job.Age == job.Lead)
            {
                OnWindowMoved?.Invoke(65);
            }

            // A close always starts from the open stop, not from wherever an interrupted slide
            // left the window.
            var from = job.Opening ? track.Origin : track.Open;
            var to = job.Opening ? track.Open : track.Exit;

            if (job.Opening && track.State == State.Waiting)
            {
                track.State = State.Opening;
            }

            track.Position = step <= 0 ? from : WindowSlide.Position(from, to, track.Length, step);
        }

        if (!job.Done)
        {
            return;
        }

        _queue.RemoveAt(0);

        foreach (var track in job.Tracks)
        {
            if (job.Opening)
            {
                track.State = State.Open;
                // Snap to the open stop so the finished entrance lands exactly there.
                track.Position = track.Open;
            }
            else
            {
                // A finished close forgets the window, so a later Show builds a new track with a
                // new Order.
                _tracks.Remove(track.Id);
            }
        }

        // A next job without a lead starts moving at once, so its late sounds play now.
        if (_queue.Count > 0 && _queue[0].Lead == 0)
        {
            foreach (var track in _queue[0].Tracks)
            {
                if (track.SoundLate && track.Sound)
                {
                    OnWindowMoved?.Invoke(65);
                }
            }
        }
    }

    /// <summary>Frames where Draw skipped the windows because they are hidden.</summary>
    public static long HiddenDraws { get; private set; }

    /// <summary>Window slides queued, one per window.</summary>
    public static long WindowMoves { get; private set; }

    /// <summary>
    /// Paints every window that is not waiting, at 8 pixels per unit. Back to front:
    /// lower priority first, ties by open order.
    /// </summary>
    public void Draw(CanvasItem canvas)
    {
        if (_suspended)
        {
            return;
        }

        if (PadInput.HideWindows)
        {
            HiddenDraws++;

            return;
        }

        _draw.Clear();

        foreach (var track in _tracks.Values)
        {
            _draw.Add(track);
        }

        // Insertion sort with ties broken by open order: a stable, repeatable paint order
        // for tracks tied on priority.
        for (var i = 1; i < _draw.Count; i++)
        {
            var track = _draw[i];
            var j = i - 1;

            while (
                j >= 0
                && (_draw[j].Priority > track.Priority || (_draw[j].Priority == track.Priority && _draw[j].Order > track.Order))
            )
            {
                _draw[j + 1] = _draw[j];
                j--;
            }

            _draw[j + 1] = track;
        }

        foreach (var track in _draw)
        {
            if (track.State != State.Waiting)
            {
                canvas.DrawTexture(
                    track.Texture,
                    new Vector2(track.Position.Item1 * 8, track.Position.Item2 * 8)
                );
            }
        }
    }

    private sealed class Track
    {
        public string Id = "";
        public string Group = "";
        public int Priority;
        public Texture2D Texture = null!;
        public (int X, int Y) Open;
        public (int X, int Y) Origin;
        public (int X, int Y) Exit;
        public Func<(int X, int Y)>? ExitChooser;
        public int Length = 4;
        public int Lead = 1;
        public State State;
        public (int X, int Y) Position;
        public bool Shown;
        public bool Sound = true;
        public bool SoundedOpen;
        public bool SoundedLeave;
        public int? CloseLead;
        public bool SoundLate;
        public int Order;
    }

    private sealed class Job
    {
        public bool Opening;
        public int Age;
        public int Length;
        public int Lead;
        public List<Track> Tracks = new();
        /// <summary>
        /// With Lead 1 and Length 4, the job is done after its fifth Advance.
        /// </summary>
        public bool Done => Age >= Lead + Length;
    }

    private enum State
    {
        Waiting,
        Opening,
        Open,
        Leaving,
    }
}
