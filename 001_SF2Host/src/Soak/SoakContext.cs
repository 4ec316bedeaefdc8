using Godot;
using SF2.Host.Battle;

namespace SF2.Host.Soak;

/// <summary>
/// What one tick observed. The monkey decides from this and nothing
/// else, so replaying a run needs the seed and not the screen.
/// </summary>
public sealed class SoakContext
{
    /// <summary>
    /// Count of ticks observed; the monkey itself never reads it, so it has no part in what gets
    /// pressed.
    /// </summary>
    public long Frame { get; init; }

    /// <summary>
    /// Overlay/field coordinate the game is standing in.
    /// </summary>
    public string Where { get; init; } = "";

    /// <summary>
    /// camp-shop, boot-to-title etc. A run that only ever sees one of
    /// these has tested less than it thinks it has.
    /// </summary>
    public string Mode { get; init; } = "";

    /// <summary>True only once the title is accepting input.</summary>
    public bool Ready { get; init; }

    /// <summary>
    /// Picks the decision table in Choose. Story and Battle also rely on Story and Probe being set;
    /// a battle with no probe falls back to the generic table.
    /// </summary>
    public SoakScreen Screen { get; init; }

    /// <summary>The story screen the game is actually on, so whether it
    /// takes input is read from that screen rather than assumed.
    /// Null anywhere else.</summary>
    public GameScreen? Story { get; init; }

    /// <summary>
    /// Tactical state for a running battle: which mode the field is in
    /// and who stands on which cell, so the monkey can act on the
    /// situation.
    /// </summary>
    public SoakBattleProbe? Probe { get; init; }

    /// <summary>The battle when that is what the game is running.</summary>
    public BattleScreen? Battle { get; init; }

    /// <summary>The tree, whichever of the two was just handled.</summary>
    public Node Root { get; init; } = null!;
}
