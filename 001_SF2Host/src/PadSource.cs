using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace SF2.Host;

/// <summary>One physical control on an SDL gamepad: a button, or an axis read as one (a
/// trigger). The index is WHICH of that kind — 'righttrigger:b7' and 'righttrigger:a5'
/// are both RT; they are different sources, and the devices differ.</summary>
/// <remarks>The name lists are SDL's, in index order.</remarks>
public readonly record struct PadSource(bool IsAxis, int Index)
{
    /// <summary>
    /// An index names the entry at that position, so reordering a list breaks ToString.
    /// </summary>
    private static readonly string[] ButtonNames =
    {
        "A", "B", "X", "Y", "Back", "Guide", "Start", "LeftStick", "RightStick",
        "LeftShoulder", "RightShoulder", "DpadUp", "DpadDown", "DpadLeft", "DpadRight", "Misc1",
        "Paddle1", "Paddle2", "Paddle3", "Paddle4", "Touchpad",
    };

    private static readonly string[] AxisNames =
        { "LeftX", "LeftY", "RightX", "RightY", "TriggerLeft", "TriggerRight" };

    public const int A = 0, B = 1, X = 2, Y = 3, Back = 4, Guide = 5, Start = 6;
    public const int LeftShoulder = 9, RightShoulder = 10;
    /// <summary>
    /// These are axis indices. TriggerLeft shares the value 4 with Back, so only IsAxis tells them
    /// apart.
    /// </summary>
    public const int TriggerLeft = 4, TriggerRight = 5;

    public static PadSource Button(int index) => new(false, index);
    public static PadSource Axis(int index) => new(true, index);

    public override string ToString()
    {
        var names = IsAxis ? AxisNames : ButtonNames;
        // Negative or out-of-range indices print "?"; Axis(5) prints "axis 5 TriggerRight".
        var name = Index >= 0 && Index < names.Length ? names[Index] : "?";
        return $"{(IsAxis ? "axis" : "button")} {Index.ToString(CultureInfo.InvariantCulture)} {name}";
    }
}

/// <summary>A device's own mapping into the three game buttons. Data, not code: adding a
/// device is a value here.</summary>
public sealed record PadBinding(string Profile, string Why,
    PadSource[] A, PadSource[] B, PadSource[] C)
{
    /// <summary>The input actions a source drives, in A, B, C order.</summary>
    public IReadOnlyList<string> ActionsFor(PadSource source)
    {
        var actions = new List<string>();
        // IndexOf compares by value, IsAxis included, so Button(5) never matches Axis(5). A source
        // in several arrays drives several actions, and a source in none gives an empty list.
        if (System.Array.IndexOf(A, source) >= 0) actions.Add("sf2_a");
        if (System.Array.IndexOf(B, source) >= 0) actions.Add("sf2_b");
        if (System.Array.IndexOf(C, source) >= 0) actions.Add("sf2_c");
        return actions;
    }
}
