/*
 * Writes BattlesceneFrame objects as JSON and builds the serialization contract for BattleScratch
 * inside this partial JsonSerializerContext. The frame handler emits a single JSON object: the HP
 * array first, then numeric fields in a fixed order, and finally one byte field. The BattleScratch
 * property asks Options for type info on first use and keeps it in _BattleScratch. That lookup can
 * reach Create_BattleScratch, which either takes type info from a runtime custom converter or
 * builds object metadata tied to a parameterless constructor, a property initializer and
 * BattleScratchSerializeHandler.
 */
#pragma warning disable CS8669

namespace SF2.Core.Serialization;

using SF2.Core.Battle;
using SF2.Core.Game;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

public partial class Sf2JsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private void BattlesceneFrameSerializeHandler(Utf8JsonWriter writer, BattlesceneFrame? value)
    {
        // A null frame becomes a JSON null literal rather than an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_CombatantHp);
            // The array is handed to the shared Int32ArraySerializeHandler, so it is written the
            // same way as other int arrays in this context.
            Int32ArraySerializeHandler(writer, value.CombatantHp);
            writer.WriteNumber(PropName_DebugDodge, value.DebugDodge);
            writer.WriteNumber(PropName_DebugCritical, value.DebugCritical);
            writer.WriteNumber(PropName_DebugDouble, value.DebugDouble);
            writer.WriteNumber(PropName_DebugCounter, value.DebugCounter);
            writer.WriteNumber(PropName_ExplodingActor, value.ExplodingActor);
            writer.WriteNumber(PropName_Explode, value.Explode);
            writer.WriteNumber(PropName_SpecialCritical, value.SpecialCritical);
            writer.WriteNumber(PropName_IneffectiveAttackToggle, value.IneffectiveAttackToggle);
            writer.WriteNumber(PropName_DoubleAttack, value.DoubleAttack);
            writer.WriteNumber(PropName_CounterAttack, value.CounterAttack);
            writer.WriteNumber(PropName_SilencedActor, value.SilencedActor);
            writer.WriteNumber(PropName_StunInaction, value.StunInaction);
            writer.WriteNumber(PropName_CurseInaction, value.CurseInaction);
            writer.WriteNumber(PropName_MuddledActor, value.MuddledActor);
            writer.WriteNumber(PropName_TargetIsOnSameSide, value.TargetIsOnSameSide);
            writer.WriteNumber(PropName_RangedAttack, value.RangedAttack);
            writer.WriteNumber(PropName_Dodge, value.Dodge);
            writer.WriteNumber(PropName_TargetDies, value.TargetDies);
            writer.WriteNumber(PropName_CriticalHit, value.CriticalHit);
            writer.WriteNumber(PropName_InflictAilment, value.InflictAilment);
            writer.WriteNumber(PropName_Cutoff, value.Cutoff);
            // The Unnamed bytes are written as one base64 string, not as an array of numbers.
            writer.WriteBase64String(PropName_Unnamed, value.Unnamed);
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<BattleScratch> BattleScratch
    {
        // The ??= caches the first lookup. Two threads racing on first access may both call
        // GetTypeInfo, and whichever result is assigned is kept.
        get => _BattleScratch ??= (JsonTypeInfo<BattleScratch>)Options.GetTypeInfo(typeof(BattleScratch));
    }

    private JsonTypeInfo<BattleScratch> Create_BattleScratch(JsonSerializerOptions options)
    {
        // When the options supply a runtime converter for BattleScratch, that converter's type
        // info is used and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<BattleScratch>(options, out JsonTypeInfo<BattleScratch> jsonTypeInfo))
        {
            JsonObjectInfoValues<BattleScratch> objectInfo = new JsonObjectInfoValues<BattleScratch>
            {
                ObjectCreator = static () => new global::SF2.Core.Battle.BattleScratch(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => BattleScratchPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattleScratch).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = BattleScratchSerializeHandler
            };

            // Per-property metadata is built later by calling BattleScratchPropInit through
            // PropertyMetadataInitializer, not at this point.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<BattleScratch>(options, objectInfo);
            // Clears any number-handling setting on this type.
            jsonTypeInfo.NumberHandling = null;
        }

        // Runs in both branches, so converter-based type info is also marked as coming from this
        // context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
