/*
 * Supplies System.Text.Json metadata and direct writers for battle data: combatant arrays, item
 * slots and their arrays, the battle outcome enum and its nullable form, and raft placements. Each
 * public property fetches its JsonTypeInfo from Options once and caches it in a backing field,
 * while the matching Create_ method builds that metadata for a given options instance, deferring
 * first to any runtime custom converter. The serialize handlers write JSON straight to a
 * Utf8JsonWriter and call one another for nested values: an array handler calls the element
 * handler, and the combatant handler calls the stat, item, spell and status handlers. Item slots
 * and raft placements are read back through their parameterized constructors, whose arguments are
 * matched using the constructor parameter metadata.
 */
namespace SF2.Core.Serialization
{
    public partial class Sf2JsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one combatant as a JSON object with its members in a fixed order, and that order
        /// is the property order in the output. A null combatant becomes a JSON null, so a null
        /// array element still takes up a position. Each nested value follows its WritePropertyName
        /// call immediately, because the writer expects exactly one value after every name.
        /// </summary>
        private void CombatantSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Battle.Combatant? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_Index, value.Index);
            writer.WritePropertyName(PropName_Side);
            // Side is passed to JsonSerializer with the Side type info, so that type info's
            // converter decides how it appears in the JSON.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Side, Side);
            writer.WriteString(PropName_Name, value.Name);
            writer.WritePropertyName(PropName_Class);
            // Class is a nullable int and goes through NullableInt32, so a missing value is
            // written as "Class": null; the property is not skipped.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Class, NullableInt32);
            writer.WritePropertyName(PropName_SpellPower);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SpellPower, NullableInt32);
            writer.WriteNumber(PropName_Level, value.Level);
            writer.WriteNumber(PropName_HpMax, value.HpMax);
            writer.WriteNumber(PropName_Hp, value.Hp);
            writer.WriteNumber(PropName_MpMax, value.MpMax);
            writer.WriteNumber(PropName_Mp, value.Mp);
            writer.WritePropertyName(PropName_Attack);
            // The stat handler is called directly after the name and must write exactly one JSON
            // value, either an object or null.
            StatSerializeHandler(writer, value.Attack);
            writer.WritePropertyName(PropName_Defense);
            StatSerializeHandler(writer, value.Defense);
            writer.WritePropertyName(PropName_Agility);
            StatSerializeHandler(writer, value.Agility);
            writer.WritePropertyName(PropName_Move);
            StatSerializeHandler(writer, value.Move);
            writer.WritePropertyName(PropName_Resistance);
            StatSerializeHandler(writer, value.Resistance);
            writer.WritePropertyName(PropName_Prowess);
            StatSerializeHandler(writer, value.Prowess);
            writer.WritePropertyName(PropName_Items);
            // Items and Spells are written through the array handlers, so a null array gives null
            // and an empty array gives [].
            ItemSlotArraySerializeHandler(writer, value.Items);
            writer.WritePropertyName(PropName_Spells);
            SpellSlotArraySerializeHandler(writer, value.Spells);
            writer.WritePropertyName(PropName_Status);
            // Status uses its own handler, which writes the value that belongs to the Status name.
            StatusEffectsSerializeHandler(writer, value.Status);
            writer.WriteNumber(PropName_X, value.X);
            writer.WriteNumber(PropName_Y, value.Y);
            writer.WriteNumber(PropName_Exp, value.Exp);
            writer.WriteNumber(PropName_MoveType, value.MoveType);
            writer.WriteNumber(PropName_AiCommandSet, value.AiCommandSet);
            writer.WritePropertyName(PropName_Kills);
            // Kills, Defeats, the two orders, both regions and EnemyType all use the same
            // nullable-int path as Class, so each of them can appear as null.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kills, NullableInt32);
            writer.WritePropertyName(PropName_Defeats);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Defeats, NullableInt32);
            writer.WritePropertyName(PropName_PrimaryOrder);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.PrimaryOrder, NullableInt32);
            writer.WritePropertyName(PropName_SecondaryOrder);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SecondaryOrder, NullableInt32);
            writer.WriteNumber(PropName_Activation, value.Activation);
            writer.WritePropertyName(PropName_Region1);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Region1, NullableInt32);
            writer.WritePropertyName(PropName_Region2);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Region2, NullableInt32);
            writer.WritePropertyName(PropName_EnemyType);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.EnemyType, NullableInt32);
            // IsActive is the last member, and WriteEndObject then closes the object opened by
            // WriteStartObject.
            writer.WriteBoolean(PropName_IsActive, value.IsActive);
            writer.WriteEndObject();
        }

        /// <summary>
        /// On first access, fetches the Combatant[] metadata from Options and caches it in
        /// _CombatantArray. ??= takes no lock, so two threads that race on first use can both call
        /// GetTypeInfo, and the field keeps whichever assignment lands last.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Combatant[]> CombatantArray
        {
            get => _CombatantArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Combatant[]>)Options.GetTypeInfo(typeof(global::SF2.Core.Battle.Combatant[]));
        }

        /// <summary>
        /// Builds Combatant[] metadata. If options supplies a custom converter for the type,
        /// TryGetTypeInfoForRuntimeCustomConverter returns that info and the collection metadata
        /// below is never built.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Combatant[]> Create_CombatantArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Battle.Combatant[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Combatant[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::SF2.Core.Battle.Combatant[]> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::SF2.Core.Battle.Combatant[]>
                {
                    // No ObjectCreator is given. The array info comes from CreateArrayInfo, and
                    // SerializeHandler gives it a direct write path.
                    ObjectCreator = null,
                    SerializeHandler = CombatantArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                // Default number handling means numbers in this array are not quoted or read from
                // strings unless the element metadata says otherwise.
                jsonTypeInfo.NumberHandling = default;
            }

            // Both the custom-converter branch and the built branch record this context as the
            // resolver that produced the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a combatant array. Null gives null and a zero-length array gives []. Otherwise
        /// the elements are written in index order through CombatantSerializeHandler, for example
        /// [a, null, b] becomes [{...}, null, {...}].
        /// </summary>
        private void CombatantArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Battle.Combatant[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                CombatantSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Caches the ItemSlot metadata the same way CombatantArray does, fetching it from Options
        /// only on first access.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.ItemSlot> ItemSlot
        {
            get => _ItemSlot ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.ItemSlot>)Options.GetTypeInfo(typeof(global::SF2.Core.Battle.ItemSlot));
        }

        /// <summary>
        /// Builds object metadata for ItemSlot. ItemSlot has no parameterless creator, so reading
        /// JSON fills an argument array and then calls the five-argument constructor.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.ItemSlot> Create_ItemSlot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Battle.ItemSlot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.ItemSlot> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SF2.Core.Battle.ItemSlot> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SF2.Core.Battle.ItemSlot>
                {
                    // The args positions follow ItemSlotCtorParamInit: 0 is the int Item, and 1 to
                    // 4 are the bools Equipped, AiUsable, DroppedByEnemy and Broken. Each slot is
                    // unboxed to its parameter type.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (global::System.Object?[] args) => new global::SF2.Core.Battle.ItemSlot((global::System.Int32)args[0]!, (global::System.Boolean)args[1]!, (global::System.Boolean)args[2]!, (global::System.Boolean)args[3]!, (global::System.Boolean)args[4]!),
                    PropertyMetadataInitializer = _ => ItemSlotPropInit(options),
                    ConstructorParameterMetadataInitializer = ItemSlotCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::SF2.Core.Battle.ItemSlot).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(global::System.Int32), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Boolean)}, null),
                    SerializeHandler = ItemSlotSerializeHandler
                };

                // The resulting info combines the constructor creator, the property and parameter
                // metadata, and the direct writer.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the five ItemSlot properties in the same order as the constructor parameters.
        /// Values are read through the getters. Every setter throws, so deserialized values reach
        /// an ItemSlot only through its constructor. For example,
        /// {"Item":3,"Equipped":true,"AiUsable":false,"DroppedByEnemy":false,"Broken":false}
        /// becomes new ItemSlot(3, true, false, false, false).
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ItemSlotPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of infos added below, which is five, one per
            // property.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Battle.ItemSlot),
                Converter = null,
                Getter = static (object obj) => { return ((global::SF2.Core.Battle.ItemSlot)obj).Item; },
                Setter = static (object obj, global::System.Int32 value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Item",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Battle.ItemSlot).GetProperty("Item", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 0 holds Item, and slots 1 to 4 below hold the four bools in constructor order.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Battle.ItemSlot),
                Converter = null,
                Getter = static (object obj) => { return ((global::SF2.Core.Battle.ItemSlot)obj).Equipped; },
                Setter = static (object obj, global::System.Boolean value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Equipped",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Battle.ItemSlot).GetProperty("Equipped", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Battle.ItemSlot),
                Converter = null,
                Getter = static (object obj) => { return ((global::SF2.Core.Battle.ItemSlot)obj).AiUsable; },
                Setter = static (object obj, global::System.Boolean value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AiUsable",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Battle.ItemSlot).GetProperty("AiUsable", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Battle.ItemSlot),
                Converter = null,
                Getter = static (object obj) => { return ((global::SF2.Core.Battle.ItemSlot)obj).DroppedByEnemy; },
                Setter = static (object obj, global::System.Boolean value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DroppedByEnemy",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Battle.ItemSlot).GetProperty("DroppedByEnemy", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Battle.ItemSlot),
                Converter = null,
                Getter = static (object obj) => { return ((global::SF2.Core.Battle.ItemSlot)obj).Broken; },
                Setter = static (object obj, global::System.Boolean value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Broken",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::SF2.Core.Battle.ItemSlot).GetProperty("Broken", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info4);

            return properties;
        }

        /// <summary>
        /// Writes an item slot as an object with Item as a number and the four flags as JSON
        /// booleans, in constructor order. A null slot becomes null.
        /// </summary>
        private void ItemSlotSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Battle.ItemSlot? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_Item, value.Item);
            writer.WriteBoolean(PropName_Equipped, value.Equipped);
            writer.WriteBoolean(PropName_AiUsable, value.AiUsable);
            writer.WriteBoolean(PropName_DroppedByEnemy, value.DroppedByEnemy);
            writer.WriteBoolean(PropName_Broken, value.Broken);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the constructor parameters by name and position. The names match the property
        /// names above, which is how JSON values bind to constructor arguments. None has a default
        /// or accepts null, so each position must be filled with an int or a bool of the right
        /// kind.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ItemSlotCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new() { Name = "Item", ParameterType = typeof(global::System.Int32), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "Equipped", ParameterType = typeof(global::System.Boolean), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "AiUsable", ParameterType = typeof(global::System.Boolean), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "DroppedByEnemy", ParameterType = typeof(global::System.Boolean), Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "Broken", ParameterType = typeof(global::System.Boolean), Position = 4, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        };

        /// <summary>
        /// Caches the ItemSlot[] metadata on first access, in the same way as the other properties.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.ItemSlot[]> ItemSlotArray
        {
            get => _ItemSlotArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.ItemSlot[]>)Options.GetTypeInfo(typeof(global::SF2.Core.Battle.ItemSlot[]));
        }

        /// <summary>
        /// Builds ItemSlot[] metadata unless options supplies a custom converter for the array
        /// type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.ItemSlot[]> Create_ItemSlotArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Battle.ItemSlot[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.ItemSlot[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::SF2.Core.Battle.ItemSlot[]> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::SF2.Core.Battle.ItemSlot[]>
                {
                    // No ObjectCreator is given; array creation is left to the info from
                    // CreateArrayInfo.
                    ObjectCreator = null,
                    SerializeHandler = ItemSlotArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // Marks this context as the origin of the info on both branches.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes item slot arrays for the Items property of a combatant and for direct array
        /// serialization. Null gives null, an empty array gives [], and each slot is written in
        /// index order.
        /// </summary>
        private void ItemSlotArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Battle.ItemSlot[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ItemSlotSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Caches the BattleOutcome metadata on first access.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.BattleOutcome> BattleOutcome
        {
            get => _BattleOutcome ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.BattleOutcome>)Options.GetTypeInfo(typeof(global::SF2.Core.Battle.Loop.BattleOutcome));
        }

        /// <summary>
        /// BattleOutcome is a plain value with no property metadata. Its JSON form comes entirely
        /// from the converter chosen here.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.BattleOutcome> Create_BattleOutcome(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Battle.Loop.BattleOutcome>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.BattleOutcome> jsonTypeInfo))
            {
                // JsonStringEnumConverter writes each outcome as its member name rather than its
                // number. ExpandConverter then fits that converter to the type and options before
                // use.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SF2.Core.Battle.Loop.BattleOutcome), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SF2.Core.Battle.Loop.BattleOutcome>(), options, true);
                // Wraps the converter as value metadata, so outcomes are read and written as
                // single JSON strings rather than objects.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SF2.Core.Battle.Loop.BattleOutcome>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Caches the metadata for a nullable BattleOutcome on first access.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.BattleOutcome?> NullableBattleOutcome
        {
            get => _NullableBattleOutcome ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.BattleOutcome?>)Options.GetTypeInfo(typeof(global::SF2.Core.Battle.Loop.BattleOutcome?));
        }

        /// <summary>
        /// Builds metadata for BattleOutcome? from the non-nullable outcome's converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.BattleOutcome?> Create_NullableBattleOutcome(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Battle.Loop.BattleOutcome?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.BattleOutcome?> jsonTypeInfo))
            {
                // GetNullableConverter wraps the BattleOutcome converter, so null maps to JSON
                // null and any other value uses the string enum form.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::SF2.Core.Battle.Loop.BattleOutcome>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SF2.Core.Battle.Loop.BattleOutcome?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Caches the RaftPlacement metadata on first access.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.RaftPlacement> RaftPlacement
        {
            get => _RaftPlacement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.RaftPlacement>)Options.GetTypeInfo(typeof(global::SF2.Core.Battle.Loop.RaftPlacement));
        }

        /// <summary>
        /// Builds object metadata for RaftPlacement, which, like ItemSlot, is created only through
        /// its parameterized constructor.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.RaftPlacement> Create_RaftPlacement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Battle.Loop.RaftPlacement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.Loop.RaftPlacement> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SF2.Core.Battle.Loop.RaftPlacement> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SF2.Core.Battle.Loop.RaftPlacement>
                {
                    // The three args slots are unboxed to int and passed to the constructor in the
                    // order given by RaftPlacementCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (global::System.Object?[] args) => new global::SF2.Core.Battle.Loop.RaftPlacement((global::System.Int32)args[0]!, (global::System.Int32)args[1]!, (global::System.Int32)args[2]!),
                    PropertyMetadataInitializer = _ => RaftPlacementPropInit(options),
                    ConstructorParameterMetadataInitializer = RaftPlacementCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::SF2.Core.Battle.Loop.RaftPlacement).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32)}, null),
                    SerializeHandler = RaftPlacementSerializeHandler
                };

                // Combines the constructor creator, the property and parameter metadata, and
                // RaftPlacementSerializeHandler into one info.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // Records this context as the resolver that produced the info, whichever branch built
            // it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
