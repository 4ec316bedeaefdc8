using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using CellHighlight = SF2.Host.Battle.CellHighlight;
using SF2.Host.Battle;

namespace SF2.Host;

/// <summary>
/// A battle's start state shown as it is, with no battle session behind it: the board the
/// harness's --readonly run shows, and the start a --start-state file hands the battle.
/// </summary>
public sealed class StartStateView : IBattleView
{
    /// <summary>A view of <paramref name="state"/>; <paramref name="note"/> says where it came from.</summary>
    public StartStateView(BattleState state, string note)
    {
        ArgumentNullException.ThrowIfNull(state);
        State = state;
        Note = note;
        Log = [$"The start state from {note}: battle {state.Battle?.ToString() ?? "none"}, map {state.Map}, " +
            $"{state.Combatants.Count(c => c.IsActive)} combatants on the field."];
    }

    /// <summary>A start state captured in a file (the battle state's own JSON).</summary>
    public static StartStateView Load(string path) =>
        new(BattleStateJson.Read(path), Path.GetFileName(path));

    /// <summary>Where the state came from.</summary>
    public string Note { get; }

    public BattleState State { get; }

    /// <summary>The state never changes, so the view stays at its first revision.</summary>
    public int Revision => 0;

    public IReadOnlyList<string> Log { get; }

    public string Prompt => $"Start state ({Note}), read only.";

    public IReadOnlyList<CellHighlight> Highlights => [];

    public IReadOnlyList<string> Menu => [];

    /// <summary>A read-only view takes no order.</summary>
    public void Confirm(int x, int y) { }

    /// <summary>A read-only view takes no order.</summary>
    public void Cancel() { }

    /// <summary>A read-only view takes no order.</summary>
    public void ChooseMenuItem(int index) { }
}
