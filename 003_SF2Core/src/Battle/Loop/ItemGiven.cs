namespace SF2.Core.Battle.Loop;

/// <summary>
/// アイテムを渡したイベントです。
/// </summary>
/// <param name="Giver">与えたユニットの戦場 index。</param>
/// <param name="Receiver">与えられたユニットの戦場 index。</param>
/// <param name="Item">渡したアイテムの ItemId。</param>
/// <param name="TakenItem">受け取り側から取られたアイテムの ItemId。ない場合は null。</param>
public sealed record ItemGiven(int Giver, int Receiver, int Item, int? TakenItem) : BattleEvent;
