using SF2.Core.Battle.Loop;

namespace SF2.Core.Game;

/// <summary>Notifies the battle's end and carries its exit, so a host
/// can play it (<c>BattleExit</c>: the outcome, the experience,
/// platform.asm:1010, and the foe's loot, platform.asm:790,802, 796).</summary>
/// <param name="Exit">what the finished battle owes the world.</param>
public sealed record BattleEnded(BattleExit Exit) : GameEvent;
