using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

/// <summary>
/// One battlescene beat as shown: its action and choice, the battle state before and after it, the run that
/// plays it and its graphics. <c>Frame</c> is the run's current frame.
/// </summary>
public sealed record BattlesceneShow(int Serial, BattlesceneAction Action, BattlesceneChoice Choice,
    BattleState Before, BattleState After, BattlesceneRun Run, BattlesceneGraphics Graphics, bool Animated)
{
    /// <summary>
    /// Read from the run on each access, so it tracks the run as it advances.
    /// </summary>
    public SceneFrame Frame => Run.Frame;
}
