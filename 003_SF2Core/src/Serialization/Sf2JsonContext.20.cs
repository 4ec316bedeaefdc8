/*
 * Supplies System.Text.Json metadata and write logic for the save-game envelope and several
 * primitive types, and sends every type lookup to a per-type factory. The explicit
 * IJsonTypeInfoResolver.GetTypeInfo compares the requested Type against a fixed list and calls the
 * matching Create_ method. Each factory shown here first looks for a matching converter in
 * options.Converters, otherwise builds default metadata, and then sets OriginatingResolver to this
 * context. Public properties such as Int32 fetch their metadata through Options on first access
 * and keep it in a backing field. EnvelopePropInit describes the Envelope properties for the
 * metadata path, while EnvelopeSerializeHandler writes an Envelope straight to the writer and
 * passes the nested game state to GameStateSerializeHandler.
 */
#pragma warning disable CS8669

namespace SF2.Core.Serialization;

public partial class Sf2JsonContext : System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds one descriptor per Envelope property, in the order Format, Version, Slot,
    /// GameCompleted, Game, and maps each property name to its camelCase JSON name. The getters and
    /// setters cast the boxed obj to Envelope, so they throw InvalidCastException if given any
    /// other object.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EnvelopePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The array length of 5 must equal the number of slots filled below; adding an Envelope
        // property means enlarging it and filling the new index.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        // Describes Format as a string. The null-forgiving operator in the setter only silences
        // the compiler warning and adds no runtime null check.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SF2.Core.Game.SaveGame.Envelope),
            Converter = null,
            Getter = static obj => ((global::SF2.Core.Game.SaveGame.Envelope)obj).Format,
            Setter = static (obj, value) => ((global::SF2.Core.Game.SaveGame.Envelope)obj).Format = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Format",
            JsonPropertyName = "format",
            AttributeProviderFactory = static () => typeof(global::SF2.Core.Game.SaveGame.Envelope).GetProperty("Format", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Marks Format as non-nullable for reading and writing, so it is checked against null when
        // the options enforce nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Version is an int, a value type, so it needs no nullability flags.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SF2.Core.Game.SaveGame.Envelope),
            Converter = null,
            Getter = static obj => ((global::SF2.Core.Game.SaveGame.Envelope)obj).Version,
            Setter = static (obj, value) => ((global::SF2.Core.Game.SaveGame.Envelope)obj).Version = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Version",
            JsonPropertyName = "version",
            AttributeProviderFactory = static () => typeof(global::SF2.Core.Game.SaveGame.Envelope).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

        // Slot is described the same way as Version, under the JSON name "slot".
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SF2.Core.Game.SaveGame.Envelope),
            Converter = null,
            Getter = static obj => ((global::SF2.Core.Game.SaveGame.Envelope)obj).Slot,
            Setter = static (obj, value) => ((global::SF2.Core.Game.SaveGame.Envelope)obj).Slot = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Slot",
            JsonPropertyName = "slot",
            AttributeProviderFactory = static () => typeof(global::SF2.Core.Game.SaveGame.Envelope).GetProperty("Slot", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

        // GameCompleted is a bool and is written as the JSON literal true or false.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SF2.Core.Game.SaveGame.Envelope),
            Converter = null,
            Getter = static obj => ((global::SF2.Core.Game.SaveGame.Envelope)obj).GameCompleted,
            Setter = static (obj, value) => ((global::SF2.Core.Game.SaveGame.Envelope)obj).GameCompleted = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "GameCompleted",
            JsonPropertyName = "gameCompleted",
            AttributeProviderFactory = static () => typeof(global::SF2.Core.Game.SaveGame.Envelope).GetProperty("GameCompleted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

        // Game holds a GameState object, whose own metadata is found through the same options when
        // this property is read or written.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Game.GameState>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SF2.Core.Game.SaveGame.Envelope),
            Converter = null,
            Getter = static obj => ((global::SF2.Core.Game.SaveGame.Envelope)obj).Game,
            Setter = static (obj, value) => ((global::SF2.Core.Game.SaveGame.Envelope)obj).Game = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Game",
            JsonPropertyName = "game",
            AttributeProviderFactory = static () => typeof(global::SF2.Core.Game.SaveGame.Envelope).GetProperty("Game", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::SF2.Core.Game.GameState), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Game.GameState>(options, info4);
        // Like Format, Game is marked non-nullable in both directions.
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        return properties;
    }

    /// <summary>
    /// Writes an Envelope directly, without the property descriptors, in the same order as
    /// EnvelopePropInit; for example
    /// {"format":…,"version":3,"slot":1,"gameCompleted":false,"game":{…}}. The PropName_ members
    /// supply the JSON names.
    /// </summary>
    private void EnvelopeSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Game.SaveGame.Envelope? value)
    {
        // A null envelope becomes the JSON literal null, not an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_format, value.Format);
        writer.WriteNumber(PropName_version, value.Version);
        writer.WriteNumber(PropName_slot, value.Slot);
        writer.WriteBoolean(PropName_gameCompleted, value.GameCompleted);
        // The name is written on its own here because GameStateSerializeHandler writes only the
        // value; that handler must emit exactly one JSON value, or the surrounding object is left
        // malformed.
        writer.WritePropertyName(PropName_game);
        GameStateSerializeHandler(writer, value.Game);
        writer.WriteEndObject();
    }
    /// <summary>
    /// On first access this asks Options for the int metadata, which can lead back to Create_Int32
    /// through the resolver below, and keeps the result so later calls skip the lookup.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
    {
        get => field ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
    }
    /// <summary>
    /// Creates int metadata; a converter registered in options for int is used in place of the
    /// built-in Int32Converter.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
        }

        // Both branches set OriginatingResolver, so the metadata records this context as its
        // source whether or not a custom converter was found.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached accessor for int? metadata, filled from Options on first use like Int32.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32
    {
        get => field ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));
    }
    /// <summary>
    /// int? is a separate Type from int (Nullable&lt;int&gt;), so it has its own factory and its
    /// own branch in the resolver.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
        {
            // With no converter registered for int?, a nullable converter is derived for int from
            // the options and then wrapped as value metadata for int?.
            var originalInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, originalInfo);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached accessor for int[] metadata.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> Int32Array
    {
        get => field ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]>)Options.GetTypeInfo(typeof(int[]));
    }
    /// <summary>
    /// Without a custom converter, int[] is described as a collection whose elements use int
    /// metadata.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> Create_Int32Array(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> jsonTypeInfo))
        {
            var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<int[]>
            {
                // ObjectCreator stays null because an array has no parameterless constructor to
                // call.
                ObjectCreator = null,
                SerializeHandler = Int32ArraySerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<int>(options, collectionInfo);
            // Null NumberHandling means this array sets no number handling of its own.
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes an int array as a JSON array in index order; for example new[] { 3, 0, -1 } becomes
    /// [3,0,-1], an empty array becomes [], and a null array becomes null.
    /// </summary>
    private void Int32ArraySerializeHandler(System.Text.Json.Utf8JsonWriter writer, int[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        for (int i = 0; i < value.Length; i++)
        {
            writer.WriteNumberValue(value[i]);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Cached accessor for sbyte metadata, filled the same way as Int32.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<sbyte> SByte
    {
        get => field ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<sbyte>)Options.GetTypeInfo(typeof(sbyte));
    }
    /// <summary>
    /// Uses a custom converter for sbyte if one is registered, otherwise the built-in
    /// SByteConverter.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<sbyte> Create_SByte(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<sbyte>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<sbyte> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<sbyte>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.SByteConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached accessor for string metadata, used among others by the Format property's type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
    {
        get => field ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
    }
    /// <summary>
    /// Uses a custom converter for string if one is registered, otherwise the built-in
    /// StringConverter.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached accessor for uint metadata.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> UInt32
    {
        get => field ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint>)Options.GetTypeInfo(typeof(uint));
    }
    /// <summary>
    /// Uses a custom converter for uint if one is registered, otherwise the built-in
    /// UInt32Converter.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> Create_UInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<uint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<uint>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt32Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached accessor for ushort metadata.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<ushort> UInt16
    {
        get => field ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<ushort>)Options.GetTypeInfo(typeof(ushort));
    }
    /// <summary>
    /// Uses a custom converter for ushort if one is registered, otherwise the built-in
    /// UInt16Converter.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<ushort> Create_UInt16(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<ushort>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ushort> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<ushort>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt16Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The default <see cref="JsonSerializerOptions"/> used when no options are specified by the caller.
    /// It reflects the global defaults used by <see cref="JsonSerializerOptions"/>'s default ctor.
    /// </summary>
    protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

    /// <summary>
    /// Initializes a new instance of the the <see cref="JsonSerializerContext"/> class.
    /// </summary>
    public Sf2JsonContext() : base(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the the <see cref="JsonSerializerContext"/> class
    /// with a specified <see cref="JsonSerializerOptions"/>.
    /// </summary>
    public Sf2JsonContext(global::System.Text.Json.JsonSerializerOptions? options) : base(options)
    {
    }
    /// <summary>
    /// Returns true and value metadata built around a user converter when one in options handles
    /// TJsonMetadataType; otherwise returns false so the caller builds the default metadata.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        // On false the out value is null despite its non-nullable type; every caller shown assigns
        // jsonTypeInfo again before using it.
        jsonTypeInfo = null;
        return false;
    }

    /// <summary>
    /// Scans options.Converters in list order and uses the first converter whose CanConvert accepts
    /// the type; if two converters both handle int, the one at the lower index wins. Null entries
    /// are skipped by the null-conditional check.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
            if (converter?.CanConvert(type) == true)
            {
                // CanConvert has just returned true, so the expansion skips repeating that check.
                return ExpandConverter(type, converter, options, validateCanConvert: false);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a converter that works on exactly this type. When validateCanConvert is true it
    /// first throws if the converter rejects the type.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
    {
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new global::System.InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
        }

        // A JsonConverterFactory is asked to build the concrete converter for this type, since
        // metadata needs a converter for one specific type.
        if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
        {
            converter = factory.CreateConverter(type, options);
            // A factory that returns null or another factory makes this throw
            // InvalidOperationException instead of passing an unusable converter on.
            if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
            {
                throw new global::System.InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
            }
        }

        return converter;
    }

    /// <inheritdoc/>
    public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
    {
        // Resolves through Options rather than calling the factories directly, so the type info
        // comes from the options, which keep it once built; an unknown type yields null instead of
        // an exception.
        Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? info);
        return info;
    }

    /// <inheritdoc/>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        // Matches the requested Type by exact equality, one comparison after another, and calls
        // the factory for that type; a derived class or an interface does not match its listed
        // type. Each call builds new metadata, and keeping it is left to the options and to the
        // cached properties above.
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }
        if (type == typeof(byte))
        {
            return Create_Byte(options);
        }
        if (type == typeof(byte[]))
        {
            return Create_ByteArray(options);
        }
        if (type == typeof(global::SF2.Core.Battle.AiMemory))
        {
            return Create_AiMemory(options);
        }
        if (type == typeof(global::SF2.Core.Battle.AiTargetingScratch))
        {
            return Create_AiTargetingScratch(options);
        }
        if (type == typeof(global::SF2.Core.Battle.BattleAction))
        {
            return Create_BattleAction(options);
        }
        if (type == typeof(global::SF2.Core.Battle.BattleArea))
        {
            return Create_BattleArea(options);
        }
        if (type == typeof(global::SF2.Core.Battle.BattleOptions))
        {
            return Create_BattleOptions(options);
        }
        if (type == typeof(global::SF2.Core.Battle.BattlesceneFrame))
        {
            return Create_BattlesceneFrame(options);
        }
        if (type == typeof(global::SF2.Core.Battle.BattleScratch))
        {
            return Create_BattleScratch(options);
        }
        if (type == typeof(global::SF2.Core.Battle.BattleState))
        {
            return Create_BattleState(options);
        }
        if (type == typeof(global::SF2.Core.Battle.Combatant))
        {
            return Create_Combatant(options);
        }
        // Array types such as Combatant[] are separate Types from their element types, so each has
        // its own check and factory.
        if (type == typeof(global::SF2.Core.Battle.Combatant[]))
        {
            return Create_CombatantArray(options);
        }
        if (type == typeof(global::SF2.Core.Battle.ItemSlot))
        {
            return Create_ItemSlot(options);
        }
        if (type == typeof(global::SF2.Core.Battle.ItemSlot[]))
        {
            return Create_ItemSlotArray(options);
        }
        if (type == typeof(global::SF2.Core.Battle.Loop.BattleOutcome))
        {
            return Create_BattleOutcome(options);
        }
        // BattleOutcome? is Nullable<BattleOutcome>, which differs from BattleOutcome, so it is
        // matched separately like int? below.
        if (type == typeof(global::SF2.Core.Battle.Loop.BattleOutcome?))
        {
            return Create_NullableBattleOutcome(options);
        }
        if (type == typeof(global::SF2.Core.Battle.Loop.RaftPlacement))
        {
            return Create_RaftPlacement(options);
        }
        if (type == typeof(global::SF2.Core.Battle.RngState))
        {
            return Create_RngState(options);
        }
        if (type == typeof(global::SF2.Core.Battle.Side))
        {
            return Create_Side(options);
        }
        if (type == typeof(global::SF2.Core.Battle.SpellSlot))
        {
            return Create_SpellSlot(options);
        }
        if (type == typeof(global::SF2.Core.Battle.SpellSlot[]))
        {
            return Create_SpellSlotArray(options);
        }
        if (type == typeof(global::SF2.Core.Battle.Stat))
        {
            return Create_Stat(options);
        }
        if (type == typeof(global::SF2.Core.Battle.StatusEffects))
        {
            return Create_StatusEffects(options);
        }
        if (type == typeof(global::SF2.Core.Battle.TurnEntry))
        {
            return Create_TurnEntry(options);
        }
        if (type == typeof(global::SF2.Core.Battle.TurnEntry[]))
        {
            return Create_TurnEntryArray(options);
        }
        if (type == typeof(global::SF2.Core.Data.Graphics.MapBlockCopyKind))
        {
            return Create_MapBlockCopyKind(options);
        }
        if (type == typeof(global::SF2.Core.Data.Graphics.MapCellInfo))
        {
            return Create_MapCellInfo(options);
        }
        if (type == typeof(global::SF2.Core.Data.Graphics.MapCellInfo[]))
        {
            return Create_MapCellInfoArray(options);
        }
        if (type == typeof(global::SF2.Core.Data.Graphics.MapCellPassage))
        {
            return Create_MapCellPassage(options);
        }
        if (type == typeof(global::SF2.Core.Data.Graphics.MapCellTrigger))
        {
            return Create_MapCellTrigger(options);
        }
        if (type == typeof(global::SF2.Core.Field.ActscriptPosition))
        {
            return Create_ActscriptPosition(options);
        }
        if (type == typeof(global::SF2.Core.Field.ActscriptProgramKind))
        {
            return Create_ActscriptProgramKind(options);
        }
        if (type == typeof(global::SF2.Core.Field.EntityActscript))
        {
            return Create_EntityActscript(options);
        }
        if (type == typeof(global::SF2.Core.Field.EntityActscriptKind))
        {
            return Create_EntityActscriptKind(options);
        }
        if (type == typeof(global::SF2.Core.Field.EntityCollision))
        {
            return Create_EntityCollision(options);
        }
        if (type == typeof(global::SF2.Core.Field.EntityLook))
        {
            return Create_EntityLook(options);
        }
        if (type == typeof(global::SF2.Core.Field.EntityRoles))
        {
            return Create_EntityRoles(options);
        }
        if (type == typeof(global::SF2.Core.Field.EntityTravel))
        {
            return Create_EntityTravel(options);
        }
        if (type == typeof(global::SF2.Core.Field.FieldArea))
        {
            return Create_FieldArea(options);
        }
        if (type == typeof(global::SF2.Core.Field.FieldEntity))
        {
            return Create_FieldEntity(options);
        }
        if (type == typeof(global::SF2.Core.Field.FieldEntity[]))
        {
            return Create_FieldEntityArray(options);
        }
        if (type == typeof(global::SF2.Core.Field.FieldFollower))
        {
            return Create_FieldFollower(options);
        }
        if (type == typeof(global::SF2.Core.Field.FieldState))
        {
            return Create_FieldState(options);
        }
        if (type == typeof(global::SF2.Core.Field.MapEvent))
        {
            return Create_MapEvent(options);
        }
        if (type == typeof(global::SF2.Core.Field.MapEventKind))
        {
            return Create_MapEventKind(options);
        }
        if (type == typeof(global::SF2.Core.Field.RoofState))
        {
            return Create_RoofState(options);
        }
        if (type == typeof(global::SF2.Core.Game.GameState))
        {
            return Create_GameState(options);
        }
        if (type == typeof(global::SF2.Core.Game.MarathonProgress))
        {
            return Create_MarathonProgress(options);
        }
        if (type == typeof(global::SF2.Core.Game.PlayerVehicle))
        {
            return Create_PlayerVehicle(options);
        }
        if (type == typeof(global::SF2.Core.Game.SaveDocument))
        {
            return Create_SaveDocument(options);
        }
        // Envelope metadata comes from Create_Envelope; EnvelopePropInit and
        // EnvelopeSerializeHandler above supply its property list and its write logic.
        if (type == typeof(global::SF2.Core.Game.SaveGame.Envelope))
        {
            return Create_Envelope(options);
        }
        // The primitive and array types from here down go to the factories defined in this file.
        if (type == typeof(int))
        {
            return Create_Int32(options);
        }
        if (type == typeof(int?))
        {
            return Create_NullableInt32(options);
        }
        if (type == typeof(int[]))
        {
            return Create_Int32Array(options);
        }
        if (type == typeof(sbyte))
        {
            return Create_SByte(options);
        }
        if (type == typeof(string))
        {
            return Create_String(options);
        }
        if (type == typeof(uint))
        {
            return Create_UInt32(options);
        }
        if (type == typeof(ushort))
        {
            return Create_UInt16(options);
        }
        // Returning null tells the caller that this context has no metadata for the type.
        return null;
    }
}
