namespace SF2.Core.Serialization
{
    public partial class Sf2JsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.TurnEntry[]> Create_TurnEntryArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Battle.TurnEntry[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Battle.TurnEntry[]> typeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::SF2.Core.Battle.TurnEntry[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = TurnEntryArraySerializeHandler
                };

                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::SF2.Core.Battle.TurnEntry>(options, collectionInfo);
                typeInfo.NumberHandling = null;
            }
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
        private void TurnEntryArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Battle.TurnEntry[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                TurnEntrySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::SF2.Core.Data.Graphics.MapBlockCopyKind" />.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapBlockCopyKind> MapBlockCopyKind
            {
                get => _MapBlockCopyKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapBlockCopyKind>)Options.GetTypeInfo(typeof(global::SF2.Core.Data.Graphics.MapBlockCopyKind));
            }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapBlockCopyKind> Create_MapBlockCopyKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Data.Graphics.MapBlockCopyKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapBlockCopyKind> typeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SF2.Core.Data.Graphics.MapBlockCopyKind), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SF2.Core.Data.Graphics.MapBlockCopyKind>(), options);
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SF2.Core.Data.Graphics.MapBlockCopyKind>(options, converter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::SF2.Core.Data.Graphics.MapCellInfo" />.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellInfo> MapCellInfo
            {
                get => _MapCellInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellInfo>)Options.GetTypeInfo(typeof(global::SF2.Core.Data.Graphics.MapCellInfo));
            }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellInfo> Create_MapCellInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Data.Graphics.MapCellInfo>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellInfo> typeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SF2.Core.Data.Graphics.MapCellInfo>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SF2.Core.Data.Graphics.MapCellInfo(){ Block = (int)args[0], Passage = (global::SF2.Core.Data.Graphics.MapCellPassage)args[1], Trigger = (global::SF2.Core.Data.Graphics.MapCellTrigger)args[2] },
                    PropertyMetadataInitializer = _ => MapCellInfoPropInit(options),
                    ConstructorParameterMetadataInitializer = MapCellInfoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SF2.Core.Data.Graphics.MapCellInfo).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = MapCellInfoSerializeHandler
                };

                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                typeInfo.NumberHandling = null;
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MapCellInfoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Data.Graphics.MapCellInfo),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Data.Graphics.MapCellInfo)obj).Block,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Block",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SF2.Core.Data.Graphics.MapCellInfo).GetProperty("Block", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Data.Graphics.MapCellPassage>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Data.Graphics.MapCellInfo),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Data.Graphics.MapCellInfo)obj).Passage,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Passage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SF2.Core.Data.Graphics.MapCellInfo).GetProperty("Passage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::SF2.Core.Data.Graphics.MapCellPassage), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Data.Graphics.MapCellPassage>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Data.Graphics.MapCellTrigger>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Data.Graphics.MapCellInfo),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Data.Graphics.MapCellInfo)obj).Trigger,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Trigger",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SF2.Core.Data.Graphics.MapCellInfo).GetProperty("Trigger", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::SF2.Core.Data.Graphics.MapCellTrigger), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Data.Graphics.MapCellTrigger>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Data.Graphics.MapCellInfo),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Data.Graphics.MapCellInfo)obj).Layer,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Layer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SF2.Core.Data.Graphics.MapCellInfo).GetProperty("Layer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Data.Graphics.MapCellInfo),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Data.Graphics.MapCellInfo)obj).Immersed,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Immersed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SF2.Core.Data.Graphics.MapCellInfo).GetProperty("Immersed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SF2.Core.Data.Graphics.MapBlockCopyKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Data.Graphics.MapCellInfo),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Data.Graphics.MapCellInfo)obj).BlockCopy,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BlockCopy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SF2.Core.Data.Graphics.MapCellInfo).GetProperty("BlockCopy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::SF2.Core.Data.Graphics.MapBlockCopyKind), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SF2.Core.Data.Graphics.MapBlockCopyKind>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SF2.Core.Data.Graphics.MapCellInfo),
                Converter = null,
                Getter = static obj => ((global::SF2.Core.Data.Graphics.MapCellInfo)obj).Obstructed,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Obstructed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SF2.Core.Data.Graphics.MapCellInfo).GetProperty("Obstructed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);
            return properties;
        }
        private void MapCellInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Data.Graphics.MapCellInfo value)
        {
            writer.WriteStartObject();

            writer.WriteNumber(PropName_Block, ((global::SF2.Core.Data.Graphics.MapCellInfo)value).Block);
            writer.WritePropertyName(PropName_Passage);
            global::System.Text.Json.JsonSerializer.Serialize(writer, ((global::SF2.Core.Data.Graphics.MapCellInfo)value).Passage, MapCellPassage);
            writer.WritePropertyName(PropName_Trigger);
            global::System.Text.Json.JsonSerializer.Serialize(writer, ((global::SF2.Core.Data.Graphics.MapCellInfo)value).Trigger, MapCellTrigger);
            writer.WritePropertyName(PropName_Layer);
            global::System.Text.Json.JsonSerializer.Serialize(writer, ((global::SF2.Core.Data.Graphics.MapCellInfo)value).Layer, NullableInt32);
            writer.WriteBoolean(PropName_Immersed, ((global::SF2.Core.Data.Graphics.MapCellInfo)value).Immersed);
            writer.WritePropertyName(PropName_BlockCopy);
            global::System.Text.Json.JsonSerializer.Serialize(writer, ((global::SF2.Core.Data.Graphics.MapCellInfo)value).BlockCopy, MapBlockCopyKind);
            writer.WriteBoolean(PropName_Obstructed, ((global::SF2.Core.Data.Graphics.MapCellInfo)value).Obstructed);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MapCellInfoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Block",
                ParameterType = typeof(int),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Passage",
                ParameterType = typeof(global::SF2.Core.Data.Graphics.MapCellPassage),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Trigger",
                ParameterType = typeof(global::SF2.Core.Data.Graphics.MapCellTrigger),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::SF2.Core.Data.Graphics.MapCellInfo[]" />.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellInfo[]> MapCellInfoArray
            {
                get => _MapCellInfoArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellInfo[]>)Options.GetTypeInfo(typeof(global::SF2.Core.Data.Graphics.MapCellInfo[]));
            }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellInfo[]> Create_MapCellInfoArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Data.Graphics.MapCellInfo[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellInfo[]> typeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::SF2.Core.Data.Graphics.MapCellInfo[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = MapCellInfoArraySerializeHandler
                };

                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::SF2.Core.Data.Graphics.MapCellInfo>(options, collectionInfo);
                typeInfo.NumberHandling = null;
            }
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
        private void MapCellInfoArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SF2.Core.Data.Graphics.MapCellInfo[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                MapCellInfoSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::SF2.Core.Data.Graphics.MapCellPassage" />.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellPassage> MapCellPassage
            {
                get => _MapCellPassage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellPassage>)Options.GetTypeInfo(typeof(global::SF2.Core.Data.Graphics.MapCellPassage));
            }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellPassage> Create_MapCellPassage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Data.Graphics.MapCellPassage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellPassage> typeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SF2.Core.Data.Graphics.MapCellPassage), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SF2.Core.Data.Graphics.MapCellPassage>(), options);
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SF2.Core.Data.Graphics.MapCellPassage>(options, converter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::SF2.Core.Data.Graphics.MapCellTrigger" />.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellTrigger> MapCellTrigger
            {
                get => _MapCellTrigger ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellTrigger>)Options.GetTypeInfo(typeof(global::SF2.Core.Data.Graphics.MapCellTrigger));
            }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellTrigger> Create_MapCellTrigger(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Data.Graphics.MapCellTrigger>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Data.Graphics.MapCellTrigger> typeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SF2.Core.Data.Graphics.MapCellTrigger), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SF2.Core.Data.Graphics.MapCellTrigger>(), options);
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SF2.Core.Data.Graphics.MapCellTrigger>(options, converter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::SF2.Core.Field.ActscriptPosition" />.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Field.ActscriptPosition> ActscriptPosition
            {
                get => _ActscriptPosition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Field.ActscriptPosition>)Options.GetTypeInfo(typeof(global::SF2.Core.Field.ActscriptPosition));
            }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Field.ActscriptPosition> Create_ActscriptPosition(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SF2.Core.Field.ActscriptPosition>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SF2.Core.Field.ActscriptPosition> typeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SF2.Core.Field.ActscriptPosition>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SF2.Core.Field.ActscriptPosition((global::SF2.Core.Field.ActscriptProgramKind)args[0], (int)args[1]),
                    PropertyMetadataInitializer = _ => ActscriptPositionPropInit(options),
                    ConstructorParameterMetadataInitializer = ActscriptPositionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SF2.Core.Field.ActscriptPosition).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, new[]{typeof(global::SF2.Core.Field.ActscriptProgramKind),typeof(int)}, modifiers: null),
                    SerializeHandler = ActscriptPositionSerializeHandler
                };

                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                typeInfo.NumberHandling = null;
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
    }
}
