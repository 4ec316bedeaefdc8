/*
 * Bundles battle data, service tables, battle exits, chests, other map items, area descriptions
 * and the event environment into one record that can be handed on as a single value.
 */
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Maps;
using SF2.Core.Data.Services;
using SF2.Core.Field.Events;
using System.Collections.Immutable;

namespace SF2.Core.Field.Rules;

/// <summary>
/// Each positional parameter becomes an init-only property, and record equality compares all seven
/// members.
/// </summary>
public sealed record FieldMenuData(
	BattleData Battle,
	ServiceTables Tables,
	BattleExitData Exits,
	ImmutableArray<ChestBlock> Chests,
	ImmutableArray<MapItem> OtherItems,
	AreaDescriptionSection AreaDescriptions,
	MapEventEnvironment Events);
