namespace SF2.Core.Battle.Loop;

/// <summary>
/// 捨てる動作でアイテムが手放されたイベントです。
/// </summary>
/// <param name="Actor">捨てたユニットの戦場 index。</param>
/// <param name="Item">捨てたアイテムの ItemId。</param>
/// <param name="ToDeals">deals へ移したなら true。</param>
public sealed record ItemDiscarded(int Actor, int Item, bool ToDeals) : BattleEvent;
