/*
 * Builds the battle screen's tile windows and presents the battle as a cutscene stage.
 * BattleWindows sizes each window from its contents. MiniStatusX and LandEffectX place windows
 * using the width from MiniStatusWidth, so that width must be computed first. MiniStatus draws
 * frame tiles, text, pixel bars and values, while LandEffect, Diamond and Text draw fixed or
 * framed windows. BattleCutsceneStage reads the current BattleState through a callback on every
 * query, so names and portraits follow state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data.Graphics;
using SF2.Core.Script;
using SF2.Core.Text;

namespace SF2.Host.Battle;

public readonly record struct SoakBattleProbe(
    int Battle,
    int Round,
    string Phase,
    string Result,
    ViewStage Stage,
    int Actor,
    bool ActorIsAlly,
    bool InputReady,
    bool Busy,
    FieldMode FieldMode,
    int MenuSelection,
    int SceneSerial,
    bool CutsceneUp,
    bool CutsceneWaiting,
    int CutsceneEvents,
    (int X, int Y) ActorCell,
    (int X, int Y)? NearestEnemy,
    int AlliesActive,
    int EnemiesActive,
    string Scene,
    string SceneKind);

/// Composed battle windows: each one allocates its native tilemap frame and text cells.
public static class BattleWindows
{
    // Native values, including the status pad and the saturating 100% bar.
    private const int MiniMinWidth = 10, MiniMaxWidth = 22, MiniMaxBarLength = 100, MiniHeight = 5;
    private const int UnknownStatValue = 100;
    public const int MiniStatusY = 1;
    public const int TargetOffsetY = 21;
    public const int LandEffectY = 1;
    public const int LandEffectWidth = 8, LandEffectHeight = 5;
    public const int DiamondX = 12, DiamondY = 21;  // decompiled battle_ui_window_compose at (96, 168)

    /// <summary>
    /// Right-aligns the window to end at column 31; a width of 14 gives x = 17.
    /// </summary>
    public static int MiniStatusX(int width) => 31 - width;

    /// <summary>
    /// Only a window at the full 22 columns pushes the land effect window to column 1.
    /// </summary>
    public static int LandEffectX(int miniStatusWidth) =>
        miniStatusWidth >= MiniMaxWidth ? 1 : 2;

    /// The native width has three independent minimums: border, HP bar, name/level.
    public static int MiniStatusWidth(string name, string? className, int level, int hpMax, int mpMax)
    {
        // The bar is as long as the larger maximum, capped at 100; hpMax 30 and mpMax 12 give 30.
        var barLength = Math.Min(Math.Max(hpMax, mpMax), MiniMaxBarLength);
        // Rounds the bar's pixel length to whole 8-pixel tiles; a length of 30 gives (33 >> 3) +
        // 10 = 14 columns.
        var rightBar = ((barLength + 3) >> 3) + MiniMinWidth;
        // Retail counts both padding blanks and the written level-width column.
        var nameColumns = className is null
            ? name.Length + 2
            : name.Length + className.Length + 4 + (level >= MiniMinWidth ? 1 : 0);
        // For example, a 5-letter name, a 4-letter class and level 3 need 5 + 4 + 4 = 13 columns,
        // so the bar's 14 wins, capped at 22.
        return Math.Min(Math.Max(rightBar, nameColumns), MiniMaxWidth);
    }

    public static TileWindow MiniStatus(BattleUiGraphics ui, string name, string? className, int level,
        int hp, int hpMax, int mp, int mpMax)
    {
        var width = MiniStatusWidth(name, className, level, hpMax, mpMax);
        var win = new TileWindow(width, MiniHeight);
        const int frameRows = 5;
        void Frame(System.Collections.Immutable.ImmutableArray<MapTile> source, int from, int x)
        {
            for (var row = 0; row < frameRows; row++) win.Put(x, row, source[from + row]);
        }
        // Each source array stores its columns as 5 consecutive tiles. The head fills 3 columns
        // and the tail fills the last 5, and the body fills the columns between them. With the
        // 10-column minimum there are at least 2 body columns.
        for (var i = 0; i < 3; i++) Frame(ui.MiniStatusHead, i * frameRows, i);
        for (var i = 3; i < width - 5; i++) Frame(ui.MiniStatusBody, 0, i);
        for (var i = 0; i < 5; i++) Frame(ui.MiniStatusTail, i * frameRows, width - 5 + i);

        // Text returns the next free column; the extra 1 leaves a blank before the class.
        var nameEnd = win.Text(1, 1, name) + 1;
        if (className is not null)
        {
            nameEnd = win.Text(nameEnd, 1, className);
            // Two-digit levels take two cells, matching the width counted in MiniStatusWidth.
            win.Number(nameEnd, 1, level, level >= MiniMinWidth ? 2 : 1);
        }
        Bar(win, 2, hp, hpMax);
        // The MP bar is drawn only for a positive maximum, while both value pairs are always
        // written.
        if (mpMax > 0) Bar(win, 3, mp, mpMax);
        Value(win, width - 6, 2, hp, hpMax);
        Value(win, width - 6, 3, mp, mpMax);
        return win;
    }

    private static void Value(TileWindow win, int x, int y, int current, int max)
    {
        // '??' is retail's real unknown-stat display for anything at or above 100.
        void Write(int at, int value)
        {
            // A value of 100 or more prints "??" instead of digits.
            if (value >= UnknownStatValue) win.Text(at, y, "??");
            else win.Number(at, y, value, 2);
        }
        Write(x, current);
        Write(x + 3, max);
    }

    private static readonly int[] BarColors =
    {
        0,
        0,
        10, 11, 5, 6,
        2, 2, 2,
    };

    private static void Bar(TileWindow win, int row, int current, int max)
    {
        int Color(int index) => BarColors[Math.Min(index, BarColors.Length - 1)];

        // One pixel column per point of the larger of current and max, capped at 100.
        var length = Math.Min(Math.Max(current, max), 100);
        var x = 25;
        // Pixel rows are tile rows times 8, so row 2 starts at pixel 16.
        var y = row * 8;

        void Column(int[] pixels, int at)
        {
            for (var j = 0; j < 8; j++)
                win.Pixel(at, y + j, pixels[j]);
        }

        // Columns below the remainder use colour index whole + 3 and the rest use whole + 2. Color
        // clamps the index to the table's last entry. With current 40 and max 50, 40 columns use
        // index 3 and 10 use index 2.
        var whole = current / 100;
        var filled = current % 100;
        // End-cap columns bracket the bar on both sides.
        Column(new[] { 15, 1, 1, 1, 1, 1, 15, 15 }, x++);
        for (var i = 0; i < length; i++)
        {
            var color = Color(i < filled ? whole + 3 : whole + 2);
            Column(new[] { 1, color, color, color, color, color, 1, 15 }, x++);
        }
        Column(new[] { 15, 1, 1, 1, 1, 1, 15, 15 }, x);
    }

    public static TileWindow LandEffect(int percent)
    {
        var win = new TileWindow(LandEffectWidth, LandEffectHeight);
        win.Frame();
        win.Text(1, 1, "LAND");
        win.Text(1, 2, "EFFECT");
        win.Number(4, 3, percent, 2);
        win.Text(6, 3, "%");
        return win;
    }

    public static TileWindow Diamond(BattleUiGraphics ui, string label)
    {
        var win = new TileWindow(18, 6);
        for (var r = 0; r < 6; r++)
            for (var c = 0; c < 18; c++)
            {
                var layout = ui.DiamondLayout[r * 18 + c];
                // Cells with tile 0 and no priority are left unwritten.
                if (layout.TileIndex != 0 || layout.Priority) win.Put(c, r, layout);
            }
        // The label is clipped to 12 characters.
        win.Text(11, 4, label.Length > 12 ? label[..12] : label);
        return win;
    }

    public static TileWindow Text(int width, IReadOnlyList<string> lines)
    {
        // Two extra rows hold the frame, and each line is clipped to the width inside it.
        var win = new TileWindow(width, lines.Count + 2);
        win.Frame();
        for (var i = 0; i < lines.Count; i++)
            win.Text(1, 1 + i, lines[i].Length > width - 2 ? lines[i][..(width - 2)] : lines[i]);
        return win;
    }
}

/// Service bundle for the shared script presenter.
public sealed record CutsceneSupport(
    TextData Text,
    Func<BattleState, int, int> PortraitOf,
    Func<Combatant, string> NameOf,
    Func<BattleState, int, int>? SpeechSfxOf = null);

/// The host's view of what a cutscene needs: portraits, names and speech sound.
public interface ICutsceneStage
{
    TextData Text { get; }
    int PortraitOf(int speaker);
    int SpeechSfxOf(int speaker) => 0;
    DialogueArguments Arguments(IReadOnlyList<int> names, uint? number);
    /// Host-specific event handled outside the shared kernel.
    int? Present(ScriptEvent e) => null;

    int WindowOpenFrames => 5;
    int TypingLeadFrames => 7;
    int ScriptTextLeadFrames => 0;
    bool RomTextWaits => false;
    int GlyphOverheadFrames => 1;
}

/// The battle screen as a cutscene stage: portraits, names and speech cues
/// come from the cutscene support for the current battle state.
public sealed class BattleCutsceneStage : ICutsceneStage
{
    private readonly CutsceneSupport support;
    private readonly Func<BattleState> state;

    public BattleCutsceneStage(CutsceneSupport support, Func<BattleState> state)
    {
        this.support = support;
        this.state = state;
    }

    public TextData Text => support.Text;
    public int PortraitOf(int speaker) => support.PortraitOf(state(), speaker);
    /// <summary>
    /// Gives 0 when no speech-sound callback was supplied.
    /// </summary>
    public int SpeechSfxOf(int speaker) => support.SpeechSfxOf?.Invoke(state(), speaker) ?? 0;

    public DialogueArguments Arguments(IReadOnlyList<int> names, uint? number)
    {
        var battle = state();
        // Looks up by Combatant.Index, and an index with no combatant yields an empty name.
        string Name(int i) => battle.Combatants.FirstOrDefault(c => c.Index == i) is { } c
            ? support.NameOf(c) : "";
        // Only the name lookups and the leader's name are filled in; the number argument is not
        // used.
        return new DialogueArguments(0, 0, 0, Name, _ => "", _ => "", _ => "", Name(BattleParty.Leader(battle)), null);
    }
}
