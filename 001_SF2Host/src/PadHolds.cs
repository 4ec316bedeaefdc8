/*
 * Tracks, per action and device, which pad sources currently hold that action, and turns raw
 * source presses and releases into action-level transitions. Press reports an action only when its
 * set of sources was empty. Release and ReleaseDevice report an action only when its set becomes
 * empty. Emptied sets stay in the dictionary and are reused by later presses.
 */
using System.Collections.Generic;

namespace SF2.Host;

/// <summary>Which pad sources hold each action on each device; an action is pressed by its first source and released by its last.</summary>
public sealed class PadHolds
{
    /// <summary>
    /// A source appears at most once per set, so a repeated press from the same source changes
    /// nothing.
    /// </summary>
    private readonly Dictionary<(string Action, int Device), HashSet<PadSource>> _held = new();

    public IReadOnlyList<(string Action, bool Pressed, int Device)> Press(int device, PadSource source, IReadOnlyList<string> actions)
    {
        var changes = new List<(string Action, bool Pressed, int Device)>();
        foreach (string action in actions)
        {
            if (!_held.TryGetValue((action, device), out HashSet<PadSource> sources))
                _held[(action, device)] = sources = new HashSet<PadSource>();
            // Example: button and trigger both map to "x"; the button press reports (x, true), and
            // the trigger press only joins the set.
            bool first = sources.Count == 0;
            sources.Add(source);
            if (first) changes.Add((action, true, device));
        }
        return changes;
    }

    public IReadOnlyList<(string Action, bool Pressed, int Device)> Release(int device, PadSource source)
    {
        var changes = new List<(string Action, bool Pressed, int Device)>();
        // Release takes no action list, so it removes the source from every set of the device;
        // Remove returning false skips sets that never held it.
        foreach (((string action, int owner), HashSet<PadSource> sources) in _held)
        {
            if (owner == device && sources.Remove(source) && sources.Count == 0)
                changes.Add((action, false, device));
        }
        return changes;
    }

    public IReadOnlyList<(string Action, bool Pressed, int Device)> ReleaseDevice(int device)
    {
        var changes = new List<(string Action, bool Pressed, int Device)>();
        foreach (((string action, int owner), HashSet<PadSource> sources) in _held)
        {
            if (owner == device && sources.Count > 0)
            {
                sources.Clear();
                changes.Add((action, false, device));
            }
        }
        return changes;
    }
}
