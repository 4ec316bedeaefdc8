/*
 * Declares the Main node's fields: readonly collections that are created once, plus scalars that
 * start at values such as -1 and long.MaxValue.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace SF2.Host;

public partial class Main : Node2D
{
    /// <summary>
    /// Four tilt magnitudes in ascending order, ending at 1.
    /// </summary>
    static readonly float[] StickTilts = { .55f, .75f, .9f, 1f };

    readonly Queue<string> _script = new();
    string _shots = "";
    long _quitAt = long.MaxValue;
    int _walkMap = -1;
    readonly List<string> _saved = new();
    ushort _seed = 0x1234;
    long _autoStartAt = -1;
    string _marathonSave = "";
    string _scrollShots = "";
    readonly Dictionary<string, string> _args = new();
    byte[] _rom = Array.Empty<byte>();
    int _contentBattle = -1;
    int _nextAt = -1;
    int _battle = 1;
    readonly Dictionary<int, PadSource> _joyHeld = new();
}
