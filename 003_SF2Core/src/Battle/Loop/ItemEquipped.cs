using SF2.Core.Battle.Rules;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// 装備/外すメニューの起動結果を表すイベントです。
/// </summary>
/// <param name="Actor">装備/外すを行ったユニットの戦場 index。</param>
/// <param name="Kind">装備かはずすか。</param>
/// <param name="Result">起動結果。</param>
/// <param name="Item">装備/外す対象が確定した場合の ItemId。</param>
public sealed record ItemEquipped(int Actor, EquipKind Kind, EquipResult Result, int? Item) : BattleEvent;
