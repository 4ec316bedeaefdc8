using SF2.Core.Sound;

namespace SF2.Core.Battle.Loop;

/// <summary>One script message, sent while its combatant's window shows.</summary>
public readonly record struct BattlesceneMessage(int Text, int First, int Second, int Number)
{
    public const int None = -1;
}

/// <summary>
/// One combatant's whole single-target action, flattened to the scene messages
/// the battle scene shows.
/// </summary>
public sealed record BattlesceneAction(
    int Actor,
    int? Target,
    bool Ranged,
    IReadOnlyList<BattlesceneMessage> Messages,
    IReadOnlyList<BattlesceneStep>? Steps = null,
    IReadOnlyList<SoundCommand>? Sounds = null)
{
    public int? SceneAlly { get; init; }

    public int? SceneEnemy { get; init; }

    /// <summary>
    /// Close the first dialogue and settle the windows before the second
    /// message, draw each message, then close the dialogue after the last.
    /// </summary>
    public IReadOnlyList<BattlesceneStep> MessageSteps()
    {
        var steps = new List<BattlesceneStep>();
        for (var i = 0; i < Messages.Count; i++)
        {
            // Only the gap after the first message closes and settles; later messages follow
            // straight on, and a lone message skips this.
            if (i == 1)
            {
                steps.Add(new CloseDialogue());
                steps.Add(new SettleWindows());
            }
            var text = Messages[i].Text;
            // The flag is false for untimed and for no-wait texts.
            steps.Add(new ShowMessage(Messages[i],
                !BattlesceneScript.IsUntimed(text) && !BattlesceneScript.IsNoWaitMessage(text)));
        }
        // This is added even when Messages is empty, so the result is never empty.
        steps.Add(new CloseDialogue());
        return steps;
    }
}
