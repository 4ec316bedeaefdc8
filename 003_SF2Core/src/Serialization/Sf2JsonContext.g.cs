#nullable disable annotations

namespace SF2.Core.Serialization
{
  using System;
  using System.Text.Json;
  using System.Text.Json.Serialization;
  using System.Text.Json.Serialization.Metadata;
  using SF2.Core.Battle;

  public partial class Sf2JsonContext : JsonSerializerContext, IJsonTypeInfoResolver
  {
    private static JsonPropertyInfo[] AiTargetingScratchPropInit(JsonSerializerOptions options)
    {
      var properties = new JsonPropertyInfo[14];

      var info0 = new JsonPropertyInfoValues<int>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).AttackTargetCount,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).AttackTargetCount = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "AttackTargetCount",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("AttackTargetCount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<Type>(), null),
      };
      properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
      var info1 = new JsonPropertyInfoValues<int>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).SpellTargetCount,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).SpellTargetCount = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "SpellTargetCount",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("SpellTargetCount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<Type>(), null),
      };
      properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
      var info2 = new JsonPropertyInfoValues<int>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).ItemTargetCount,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).ItemTargetCount = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "ItemTargetCount",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("ItemTargetCount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<Type>(), null),
      };
      properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
      var info3 = new JsonPropertyInfoValues<int>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).ItemSlot,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).ItemSlot = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "ItemSlot",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("ItemSlot", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<Type>(), null),
      };
      properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
      var info4 = new JsonPropertyInfoValues<int>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).Spell,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).Spell = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "Spell",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("Spell", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<Type>(), null),
      };
      properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
      var info5 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).AttackTargets,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).AttackTargets = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "AttackTargets",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("AttackTargets", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
      properties[5].IsGetNullable = false;
      properties[5].IsSetNullable = false;
      var info6 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).SpellTargets,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).SpellTargets = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "SpellTargets",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("SpellTargets", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
      properties[6].IsGetNullable = false;
      properties[6].IsSetNullable = false;
      var info7 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).ItemTargets,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).ItemTargets = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "ItemTargets",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("ItemTargets", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
      properties[7].IsGetNullable = false;
      properties[7].IsSetNullable = false;
      var info8 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).AttackMovement,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).AttackMovement = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "AttackMovement",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("AttackMovement", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
      properties[8].IsGetNullable = false;
      properties[8].IsSetNullable = false;
      var info9 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).SpellMovement,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).SpellMovement = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "SpellMovement",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("SpellMovement", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
      properties[9].IsGetNullable = false;
      properties[9].IsSetNullable = false;
      var info10 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).ItemMovement,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).ItemMovement = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "ItemMovement",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("ItemMovement", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);
      properties[10].IsGetNullable = false;
      properties[10].IsSetNullable = false;
      var info11 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).AttackPriorities,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).AttackPriorities = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "AttackPriorities",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("AttackPriorities", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);
      properties[11].IsGetNullable = false;
      properties[11].IsSetNullable = false;
      var info12 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).SpellPriorities,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).SpellPriorities = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "SpellPriorities",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("SpellPriorities", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[12] = JsonMetadataServices.CreatePropertyInfo(options, info12);
      properties[12].IsGetNullable = false;
      properties[12].IsSetNullable = false;
      var info13 = new JsonPropertyInfoValues<byte[]>
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(AiTargetingScratch),
        Converter = null,
        Getter = static obj => ((AiTargetingScratch)obj).ItemPriorities,
        Setter = static (obj, value) => ((AiTargetingScratch)obj).ItemPriorities = value,
        IgnoreCondition = default,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = default,
        PropertyName = "ItemPriorities",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(AiTargetingScratch).GetProperty("ItemPriorities", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(byte[]), System.Array.Empty<Type>(), null),
      };
      properties[13] = JsonMetadataServices.CreatePropertyInfo(options, info13);
      properties[13].IsGetNullable = false;
      properties[13].IsSetNullable = false;
      return properties;
    }

    private void AiTargetingScratchSerializeHandler(Utf8JsonWriter writer, AiTargetingScratch value)
    {
      if (value is null)
      {
        writer.WriteNullValue();
        return;
      }
      writer.WriteStartObject();
      writer.WriteNumber(PropName_AttackTargetCount, value.AttackTargetCount);
      writer.WriteNumber(PropName_SpellTargetCount, value.SpellTargetCount);
      writer.WriteNumber(PropName_ItemTargetCount, value.ItemTargetCount);
      writer.WriteNumber(PropName_ItemSlot, value.ItemSlot);
      writer.WriteNumber(PropName_Spell, value.Spell);
      writer.WriteBase64String(PropName_AttackTargets, value.AttackTargets);
      writer.WriteBase64String(PropName_SpellTargets, value.SpellTargets);
      writer.WriteBase64String(PropName_ItemTargets, value.ItemTargets);
      writer.WriteBase64String(PropName_AttackMovement, value.AttackMovement);
      writer.WriteBase64String(PropName_SpellMovement, value.SpellMovement);
      writer.WriteBase64String(PropName_ItemMovement, value.ItemMovement);
      writer.WriteBase64String(PropName_AttackPriorities, value.AttackPriorities);
      writer.WriteBase64String(PropName_SpellPriorities, value.SpellPriorities);
      writer.WriteBase64String(PropName_ItemPriorities, value.ItemPriorities);
      writer.WriteEndObject();
    }

    public JsonTypeInfo<BattleAction> BattleAction => _BattleAction ?? (_BattleAction = (JsonTypeInfo<BattleAction>)Options.GetTypeInfo(typeof(BattleAction)));

    private JsonTypeInfo<BattleAction> Create_BattleAction(JsonSerializerOptions options)
    {
      if (!TryGetTypeInfoForRuntimeCustomConverter<BattleAction>(options, out JsonTypeInfo<BattleAction> jsonTypeInfo))
      {
        var objectInfo = new JsonObjectInfoValues<BattleAction>
        {
          ObjectCreator = null,
          ObjectWithParameterizedConstructorCreator = static args => new BattleAction((int)args[0], (int)args[1], (int)args[2], (int)args[3]),
          PropertyMetadataInitializer = _ => BattleActionPropInit(options),
          ConstructorParameterMetadataInitializer = BattleActionCtorParamInit,
          ConstructorAttributeProviderFactory = static () => typeof(BattleAction).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [typeof(int), typeof(int), typeof(int), typeof(int),], null),
          SerializeHandler = BattleActionSerializeHandler
        };

        jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
        jsonTypeInfo.NumberHandling = default;
      }

      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }
  }
}
