namespace SF2.Host.Battle;

/// <summary>Scroll the view to a block position.</summary>
public sealed record ScrollAction(int BlockX, int BlockY) : CutsceneAction;
/// <summary>Transfer control from one entity to another mid-cutscene.</summary>
public sealed record TakeOverAction(int Entity, int Previous) : CutsceneAction;
