namespace SF2.Core.Battle.Loop;

/// <summary>
/// アイテムをドロップしたイベントです。
/// </summary>
/// <param name="From">ドロップしたユニットの戦場 index。</param>
/// <param name="Item">ドロップしたアイテムの ItemId。</param>
/// <param name="Receiver">ドロップ先の index。</param>
public sealed record ItemDropped(int From, int Item, int Receiver) : BattleEvent;
