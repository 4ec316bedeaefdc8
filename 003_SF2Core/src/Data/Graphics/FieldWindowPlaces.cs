namespace SF2.Core.Data.Graphics;

/// <summary>The field windows' "out" and "in" corners, in tiles.</summary>
public static class FieldWindowPlaces
{
    /// <summary>The dialogue window's frame count.</summary>
    public const int DialogueFrames = 8;

    /// <summary>The mini-status box: home (32, 1) — or (32, 22) for the target box —
    /// sliding to (31 - width) on the same line, and back.</summary>
    public static ((int X, int Y) Home, (int X, int Y) Away) MiniStatus(
        int width, bool target = false) =>
        ((32, target ? 22 : 1), (31 - width, target ? 22 : 1));

    /// <summary>The mini-status's land effect box: away (-8, 1), home (2, 1), or
    /// (1, 1) beside a mini-status box 22 or more wide.</summary>
    public static ((int X, int Y) Away, (int X, int Y) Home) LandEffect(int miniStatusWidth) =>
        ((-8, 1), (miniStatusWidth >= 22 ? 1 : 2, 1));

    /// <summary>The diamond window: dealt from (32, 21) on the right or (12, 29)
    /// below, settling at (12, 21).</summary>
    public static ((int X, int Y) FromSide, (int X, int Y) Home) Diamond(bool fromRight) =>
        (fromRight ? (32, 21) : (12, 29), (12, 21));

    /// <summary>The diamond window's exit: (32, 21) when chosen, else (12, 29).</summary>
    public static (int X, int Y) DiamondExit(bool chosen) => chosen ? (32, 21) : (12, 29);

    /// <summary>The speaker's portrait window: on the left, from (2, -10) settling at
    /// (2, 1); on the right, from (23, -10) at (23, 1).</summary>
    public static ((int X, int Y) From, (int X, int Y) Home) SpeakerPortrait(bool onRight) =>
        onRight ? ((23, -10), (23, 1)) : ((2, -10), (2, 1));

    /// <summary>The minimap's windows: shown from the right edge at the centred line,
    /// sliding to the centred column, and away past the left edge.</summary>
    public static ((int X, int Y) From, (int X, int Y) Home, (int X, int Y) Away)
        Minimap(int width, int height)
    {
        // The shift floors, so an odd leftover row goes below: height 11 gives y 8, with 8 rows
        // above and 9 below. Heights over 28 give a negative y.
        int y = (28 - height) >> 1;
        // Away at -width puts the right edge at column 0, fully off the left. Width 20 sits at x
        // 6, leaving 6 columns on each side.
        return ((32, y), ((32 - width) >> 1, y), (-width, y));
    }

    /// <summary>The members list.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) MembersList = ((2, 32), (2, 14));

    /// <summary>The members list's portrait.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) MembersListPortrait = ((-8, -10), (2, 1));

    /// <summary>The members list's summary.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) MembersListSummary = ((32, -13), (10, 1));

    /// <summary>A member's status.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) MemberStatus = ((32, 1), (10, 1));

    /// <summary>A member's portrait.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) MemberPortrait = ((-8, -10), (2, 1));

    /// <summary>A member's kills and defeats.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) MemberKillsDefeats = ((-8, 11), (2, 11));

    /// <summary>A member's gold.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) MemberGold = ((-8, 28), (2, 23));

    /// <summary>The settings window.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) Settings = ((7, 28), (7, 18));

    /// <summary>The settings window's exit.</summary>
    public static readonly (int X, int Y) SettingsExit = (7, 30);

    /// <summary>The yes/no window.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) YesNo = ((32, 17), (12, 17));

    /// <summary>The yes/no window's exit.</summary>
    public static readonly (int X, int Y) YesNoExit = (-16, 17);

    /// <summary>The dialogue window.</summary>
    public static readonly ((int X, int Y) From, (int X, int Y) Home) Dialogue = ((2, 29), (2, 19));
}
