#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8073 // Condition is always 'false'

namespace SF2.Core.Serialization
{
    public partial class Sf2JsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Builds the JsonTypeInfo for GameState for the given options. It returns either a
        /// converter-backed contract or an object contract, and in both cases stamps this context
        /// as its resolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Game.GameState> Create_GameState(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options already carry a runtime converter for GameState, that converter-based
            // type info is used as is, and the property table and direct writer below are never
            // built for it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Game.GameState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Game.GameState> jsonTypeInfo))
            {
                // With no runtime converter, the object is described field by field. ObjectCreator
                // uses the public parameterless constructor, so deserialization first creates an
                // empty GameState and then assigns each property through its setter. No
                // parameterized-constructor path exists.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SF2.Core.Game.GameState> objectInfo = new()
                {
                    ObjectCreator = () => new global::SF2.Core.Game.GameState(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GameStatePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = GameStateSerializeHandler
                };

                // CreateObjectInfo stores the initializer delegates without calling them. The
                // property table is produced by GameStatePropInit only when the serializer first
                // needs it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SF2.Core.Game.GameState>(options, objectInfo);
                // A null NumberHandling defers to whatever number handling the options set, rather
                // than forcing quoted or plain numbers for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Recording this context as the originating resolver ties the contract to
            // Sf2JsonContext. This applies both to the converter-backed info and to the built
            // object info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns one JsonPropertyInfo per serialized GameState member, twelve in all, in the same
        /// order as GameStateSerializeHandler writes them. Each entry wraps static getter and
        /// setter lambdas, which cast the boxed object back to GameState.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GameStatePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below. Adding a member to
            // GameState means raising this size and adding a matching infoN block and
            // properties[N] assignment.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];
            // Each info block marks a public, non-virtual instance property with no custom
            // converter, ignore condition or JsonInclude. PropertyName is the C# name, and a null
            // JsonPropertyName leaves the JSON name to the options' naming policy.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Battle.BattleState>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).Saved,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).Saved = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Saved",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("Saved", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::SF2.Core.Battle.BattleState), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // CreatePropertyInfo resolves the BattleState converter from the options. The
            // AttributeProviderFactory reflection lookup stays lazy and runs only if attributes
            // are inspected.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Battle.BattleState>(options, info0);
            // Saved is flagged as non-nullable for both reading and writing. When the options
            // respect nullable annotations, a null Saved on write, or a JSON null read into it,
            // raises an error instead of passing through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // PlayerType gets no nullability flags, so it keeps the defaults that
            // CreatePropertyInfo assigns.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Game.PlayerVehicle>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).PlayerType,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).PlayerType = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlayerType",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("PlayerType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::SF2.Core.Game.PlayerVehicle), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Stored at index 1, directly after Saved, matching the handler's second property.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Game.PlayerVehicle>(options, info1);
            // EgressMap is a plain int. It round-trips as a JSON number such as 3, and
            // NumberHandling null means options-level handling decides whether quoted numbers are
            // accepted.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).EgressMap,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).EgressMap = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EgressMap",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("EgressMap", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 2. Value types like this int need no nullability flags.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            // Raft holds a RaftPlacement, which is written by its own handler in the fast path.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Battle.Loop.RaftPlacement>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).Raft,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).Raft = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Raft",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("Raft", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::SF2.Core.Battle.Loop.RaftPlacement), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 3, followed by the same non-nullable marking as Saved.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Battle.Loop.RaftPlacement>(options, info3);
            // Raft, like Saved and MithrilOrders, is one of exactly three entries explicitly
            // marked non-nullable in both directions.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // MessageSpeed is an int with no range checks here, so any Int32 value in the JSON is
            // accepted.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).MessageSpeed,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).MessageSpeed = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageSpeed",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("MessageSpeed", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 4.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            // NoBattleMessages maps to a JSON true or false literal.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).NoBattleMessages,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).NoBattleMessages = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NoBattleMessages",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("NoBattleMessages", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 5.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
            // SuspendedBattleSeconds is unsigned. A JSON value such as -1 or 5000000000 cannot be
            // read into a uint and fails deserialization rather than wrapping.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).SuspendedBattleSeconds,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).SuspendedBattleSeconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SuspendedBattleSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("SuspendedBattleSeconds", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 6.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info6);
            // SpecialBattleRecord is also a uint, with the same 0 to 4294967295 range on input.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).SpecialBattleRecord,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).SpecialBattleRecord = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SpecialBattleRecord",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("SpecialBattleRecord", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 7.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info7);
            // MithrilOrders is an int array, serialized as a JSON array of numbers such as
            // [0,2,1].
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).MithrilOrders,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).MithrilOrders = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MithrilOrders",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("MithrilOrders", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 8, followed by non-nullable marking.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int[]>(options, info8);
            // Marked non-nullable, so with nullable annotations respected a null MithrilOrders
            // array is rejected on write and on read.
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;
            // StepCounter is an int, stored like EgressMap and MessageSpeed.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).StepCounter,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).StepCounter = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StepCounter",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("StepCounter", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 9.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info9);
            // Marathon holds a MarathonProgress, whose own contract comes from
            // Create_MarathonProgress further down.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Game.MarathonProgress>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).Marathon,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).Marathon = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Marathon",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("Marathon", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::SF2.Core.Game.MarathonProgress), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 10. Marathon gets no nullability flags.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Game.MarathonProgress>(options, info10);
            // Field holds a FieldState, the last member in both the table and the writer.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Field.FieldState>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Game.GameState),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Game.GameState)obj).Field,
                Setter = static (obj, value) => ((global::SF2.Core.Game.GameState)obj).Field = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Field",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Game.GameState).GetProperty("Field", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::SF2.Core.Field.FieldState), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 11 fills the final slot of the twelve-element array.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Field.FieldState>(options, info11);
            // The serializer keeps this array as the GameState property list for these options.
            return properties;
        }

        /// <summary>
        /// Writes a GameState straight to the Utf8JsonWriter in a fixed member order, calling the
        /// per-type handlers of this context for nested objects. It returns nothing; all output
        /// goes to the writer.
        /// </summary>
        private void GameStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Game.GameState value)
        {
            // A null GameState is written as the JSON literal null, and no object braces are
            // opened.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every member is written unconditionally, with no ignore checks. Each PropName_ field
            // used below holds that property's name as written in the output.
            writer.WriteStartObject();
            // Nested objects are handled by writing the name first and then delegating the value
            // to that type's handler. The handler can write null or an object at this position.
            writer.WritePropertyName(PropName_Saved);
            BattleStateSerializeHandler(writer, value.Saved);
            writer.WritePropertyName(PropName_PlayerType);
            // PlayerType is the one member sent through JsonSerializer.Serialize with the
            // PlayerVehicle type info, rather than through a direct handler call, so its output
            // follows that type info.
            global::System.Text.Json.JsonSerializer.Serialize<global::SF2.Core.Game.PlayerVehicle>(writer, value.PlayerType, PlayerVehicle);
            // Primitive members use the WriteNumber or WriteBoolean overloads, which write name
            // and value in one call. For example, an EgressMap of 7 produces "EgressMap":7, with
            // the name subject to PropName_EgressMap.
            writer.WriteNumber(PropName_EgressMap, value.EgressMap);
            writer.WritePropertyName(PropName_Raft);
            // Raft is delegated in the same way as Saved, keeping the output order identical to
            // indices 0 to 3 of the property table.
            RaftPlacementSerializeHandler(writer, value.Raft);
            writer.WriteNumber(PropName_MessageSpeed, value.MessageSpeed);
            writer.WriteBoolean(PropName_NoBattleMessages, value.NoBattleMessages);
            // The uint overload of WriteNumber writes values above Int32.MaxValue, such as
            // 3000000000, as plain unsigned numbers.
            writer.WriteNumber(PropName_SuspendedBattleSeconds, value.SuspendedBattleSeconds);
            writer.WriteNumber(PropName_SpecialBattleRecord, value.SpecialBattleRecord);
            writer.WritePropertyName(PropName_MithrilOrders);
            // The array is passed to the shared int-array handler, which writes the JSON array for
            // it.
            Int32ArraySerializeHandler(writer, value.MithrilOrders);
            writer.WriteNumber(PropName_StepCounter, value.StepCounter);
            writer.WritePropertyName(PropName_Marathon);
            MarathonProgressSerializeHandler(writer, value.Marathon);
            writer.WritePropertyName(PropName_Field);
            FieldStateSerializeHandler(writer, value.Field);
            // Closes the object opened above. Nested handlers must leave the writer balanced for
            // this to produce valid JSON.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lazily fetches the MarathonProgress type info through the context's Options, then caches
        /// it in _MarathonProgress so later reads skip the lookup. The cast assumes the options
        /// return the generic JsonTypeInfo for that type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Game.MarathonProgress> MarathonProgress => _MarathonProgress ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Game.MarathonProgress>)Options.GetTypeInfo(typeof(global::SF2.Core.Game.MarathonProgress));

        /// <summary>
        /// Builds the MarathonProgress contract with the same steps as Create_GameState, swapping
        /// in that type's constructor, property initializer and direct writer.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Game.MarathonProgress> Create_MarathonProgress(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter registered in the options for MarathonProgress takes precedence,
            // and the object contract below is then skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Game.MarathonProgress>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Game.MarathonProgress> jsonTypeInfo))
            {
                // MarathonProgress is also created through its parameterless constructor and
                // filled through property setters, with MarathonProgressPropInit supplying the
                // property list when first needed.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SF2.Core.Game.MarathonProgress> objectInfo = new()
                {
                    ObjectCreator = () => new global::SF2.Core.Game.MarathonProgress(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MarathonProgressPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::SF2.Core.Game.MarathonProgress).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = MarathonProgressSerializeHandler
                };

                // The contract is created with number handling left to the options, in the same
                // way as GameState.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SF2.Core.Game.MarathonProgress>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the resolver of the MarathonProgress info before returning it
            // to the options that requested it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
