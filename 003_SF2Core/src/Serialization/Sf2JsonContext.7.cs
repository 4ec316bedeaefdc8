/*
 * Part of a System.Text.Json source-generated context: it writes a BattleScratch as a JSON object
 * and builds the metadata for BattleState. The BattleScratch writer emits properties in a fixed
 * order. It hands the nested Action and AiTargeting values to their own serialize handlers and
 * writes byte buffers as Base64 strings. The BattleState metadata is fetched lazily from Options
 * and cached in a field.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SF2.Core.Battle;
using SF2.Core.Game;
using SF2.Core.Serialization;
using System.Text.Encodings.Web;
using System.Runtime.InteropServices;
using System.Collections.Immutable;

namespace SF2.Core.Serialization
{
    public partial class Sf2JsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void BattleScratchSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Battle.BattleScratch value)
        {
            // A null scratch becomes a JSON null literal in place of an object, so the caller must
            // already be positioned where a value is expected.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The name is written here because the nested handler writes only the value, including
            // a bare null when Action is null.
            writer.WritePropertyName(PropName_Action);
            BattleActionSerializeHandler(writer, value.Action);
            // Buffers are emitted as Base64 text, not JSON arrays; for example the bytes 1, 2, 3
            // become "AQID", four characters for every three bytes.
            writer.WriteBase64String(PropName_MoveString, value.MoveString);
            writer.WriteBase64String(PropName_Targets, value.Targets);
            writer.WriteBase64String(PropName_DeadCombatants, value.DeadCombatants);
            // Counters and indices are written as plain JSON numbers, with no string quoting.
            writer.WriteNumber(PropName_BattlesceneGold, value.BattlesceneGold);
            writer.WriteNumber(PropName_BattlesceneExp, value.BattlesceneExp);
            writer.WriteNumber(PropName_BattlesceneAttackType, value.BattlesceneAttackType);
            writer.WriteNumber(PropName_BattlesceneSpellIndex, value.BattlesceneSpellIndex);
            writer.WriteNumber(PropName_BattlesceneSpellLevel, value.BattlesceneSpellLevel);
            writer.WriteNumber(PropName_BattlesceneItem, value.BattlesceneItem);
            writer.WriteBase64String(PropName_LevelUpResult, value.LevelUpResult);
            writer.WriteBase64String(PropName_BattlesceneActors, value.BattlesceneActors);
            writer.WriteBase64String(PropName_MoveCosts, value.MoveCosts);
            writer.WriteBase64String(PropName_TotalMoveCostGrid, value.TotalMoveCostGrid);
            writer.WriteBase64String(PropName_MovableGrid, value.MovableGrid);
            writer.WriteBase64String(PropName_OccupantGrid, value.OccupantGrid);
            writer.WriteBase64String(PropName_Terrain, value.Terrain);
            writer.WritePropertyName(PropName_AiTargeting);
            AiTargetingScratchSerializeHandler(writer, value.AiTargeting);
            writer.WriteEndObject();
        }
        public JsonTypeInfo<global::SF2.Core.Battle.BattleState> BattleState
        {
            // The first access asks Options for the metadata and stores it in _BattleState, so
            // later reads skip the lookup.
            get => _BattleState ??= (JsonTypeInfo<global::SF2.Core.Battle.BattleState>)Options.GetTypeInfo(typeof(global::SF2.Core.Battle.BattleState));
        }

        private JsonTypeInfo<global::SF2.Core.Battle.BattleState> Create_BattleState(JsonSerializerOptions options)
        {
            // A custom converter registered at runtime in the options takes precedence; object
            // metadata is built only when none is found.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Battle.BattleState>(options, out JsonTypeInfo<global::SF2.Core.Battle.BattleState> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::SF2.Core.Battle.BattleState> objectInfo = new JsonObjectInfoValues<global::SF2.Core.Battle.BattleState>
                {
                    // Deserialization calls the parameterless constructor and then fills in the
                    // properties.
                    ObjectCreator = static () => new global::SF2.Core.Battle.BattleState(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BattleStatePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattleState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = BattleStateSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SF2.Core.Battle.BattleState>(options, objectInfo);
                // A null setting means number handling follows the options instead of being
                // overridden for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // This runs on both paths, so converter-based metadata is also marked as coming from
            // this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
