#pragma warning disable

namespace SF2.Core.Serialization
{
    using global::SF2.Core.Battle;
    using global::SF2.Core.Game;
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    [JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(global::SF2.Core.Game.GameState))]
    [JsonSerializable(typeof(global::SF2.Core.Battle.BattleState))]
    [JsonSerializable(typeof(global::SF2.Core.Game.SaveDocument))]
    [JsonSerializable(typeof(global::SF2.Core.Game.SaveGame.Envelope))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    public partial class Sf2JsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property list for BattlesceneFrame against the given options and returns it.
        /// Entries are created in a fixed order, index 0 through 22. No entry sets an Order value,
        /// so this index order is also the order in which the properties are written to JSON. Each
        /// call builds a new array and new JsonPropertyInfo objects; nothing is cached in this
        /// method.
        /// </summary>
        private static JsonPropertyInfo[] BattlesceneFramePropInit(JsonSerializerOptions options)
        {
            // The size must match the number of entries filled below: 23, from info0 to info22.
            // Adding a property without enlarging the array throws IndexOutOfRangeException when
            // the new slot is assigned. Removing one without shrinking it leaves a null slot at
            // the end.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[23];

            // CombatantHp is the only int[] property. Because Converter is null, the converter
            // comes from the options, so an array such as {30, 12} is written as a JSON array [30,
            // 12] and read back the same way. The getter and setter cast obj to BattlesceneFrame,
            // so passing any other object type throws InvalidCastException.
            var info0 = new JsonPropertyInfoValues<int[]>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).CombatantHp, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).CombatantHp = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "CombatantHp", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("CombatantHp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int[]), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            // CreatePropertyInfo joins the record to the options passed into this method. That is
            // where the converter, naming policy and default ignore rule that this record leaves
            // open get settled. JsonPropertyName is null, so the JSON key is the PropertyName
            // "CombatantHp" unless the options carry a naming policy.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marks the getter as never yielding null. When the options respect nullable
            // annotations, writing a frame whose CombatantHp is null throws instead of emitting
            // null. Without that option the flag has no effect.
            properties[0].IsGetNullable = false;
            // The matching rule for reading: with nullable annotations respected, a JSON null for
            // CombatantHp is rejected during deserialization instead of being assigned to the
            // property. Value-typed int properties below need no such flags, since an int can
            // never hold null.
            properties[0].IsSetNullable = false;
            // DebugDodge and the entries after it are plain int properties that share the same
            // settings. IgnoreCondition is null, so a zero value is still written as "DebugDodge":
            // 0 unless the options' default ignore condition drops default values. NumberHandling
            // is null, so numbers quoted as strings are rejected unless the options allow them.
            var info1 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DebugDodge, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DebugDodge = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "DebugDodge", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("DebugDodge", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            // No nullability flags follow this call or the other int entries, because those flags
            // only matter for reference types. Only slots 0 and 22 receive them.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // DebugCritical keeps the same layout as the entry before it. The attribute factory
            // looks the property up by name with public and non-public instance binding, an int
            // return type and no index parameters. Renaming the property without changing the
            // string "DebugCritical" makes GetProperty return null.
            var info2 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DebugCritical, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DebugCritical = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "DebugCritical", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("DebugCritical", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // DebugDouble follows the same pattern. The AttributeProviderFactory lambda runs only
            // when an attribute provider is asked for, so the reflection lookup costs nothing
            // during ordinary reads and writes.
            var info3 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DebugDouble, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DebugDouble = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "DebugDouble", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("DebugDouble", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // DebugCounter is written at index 4. In indented output, with no naming policy, it
            // appears as "DebugCounter": 0 for a frame whose value is zero.
            var info4 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DebugCounter, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DebugCounter = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "DebugCounter", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("DebugCounter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // ExplodingActor is stored and written as a plain int; this metadata attaches no range
            // or meaning to the number. Any int value, including negatives, round-trips unchanged.
            var info5 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).ExplodingActor, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).ExplodingActor = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "ExplodingActor", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("ExplodingActor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // Explode is written at index 6. HasJsonInclude is false and IsPublic is true, so the
            // property takes part in serialization because it is public, not because of a
            // JsonInclude attribute.
            var info6 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).Explode, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).Explode = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "Explode", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("Explode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            // SpecialCritical uses the same static getter and setter pattern. The setter is
            // public, so deserialization assigns the value directly onto the BattlesceneFrame
            // instance.
            var info7 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).SpecialCritical, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).SpecialCritical = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "SpecialCritical", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("SpecialCritical", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            // IneffectiveAttackToggle is an int, not a bool. A JSON true or false for this key
            // fails to read, while 0 or 1 reads fine.
            var info8 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).IneffectiveAttackToggle, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).IneffectiveAttackToggle = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "IneffectiveAttackToggle", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("IneffectiveAttackToggle", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            // DoubleAttack is another int slot, at index 9. IsExtensionData is false for every
            // entry, so JSON keys that match no property here are handled by the options'
            // unmapped-member rule and are not collected into a property.
            var info9 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DoubleAttack, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).DoubleAttack = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "DoubleAttack", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("DoubleAttack", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            // CounterAttack is written at index 10. Reading matches the key against this name
            // under the options' case-sensitivity setting; with default options, "counterattack"
            // in lower case does not match.
            var info10 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).CounterAttack, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).CounterAttack = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "CounterAttack", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("CounterAttack", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            // SilencedActor keeps the same int settings. A JSON key missing from the input leaves
            // the property at whatever value the frame already held after construction, since the
            // setter is simply not called.
            var info11 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).SilencedActor, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).SilencedActor = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "SilencedActor", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("SilencedActor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            // StunInaction is written at index 12. IsVirtual is false, and the getter calls the
            // property on the BattlesceneFrame type named in the cast.
            var info12 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).StunInaction, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).StunInaction = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "StunInaction", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("StunInaction", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);
            // CurseInaction follows the same int pattern at index 13. Values outside the int
            // range, such as 3000000000, fail to read rather than wrapping around.
            var info13 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).CurseInaction, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).CurseInaction = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "CurseInaction", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("CurseInaction", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
            // MuddledActor is written at index 14. As with the other int entries, a JSON null for
            // this key cannot be stored in an int and makes deserialization fail.
            var info14 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).MuddledActor, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).MuddledActor = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "MuddledActor", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("MuddledActor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
            // TargetIsOnSameSide is typed int despite reading like a yes/no value. JSON must give
            // it a number; a boolean literal fails to read.
            var info15 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).TargetIsOnSameSide, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).TargetIsOnSameSide = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "TargetIsOnSameSide", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("TargetIsOnSameSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);
            // RangedAttack is written at index 16. Converter is null, so the options supply the
            // int converter, and a value such as 1 appears as "RangedAttack": 1.
            var info16 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).RangedAttack, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).RangedAttack = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "RangedAttack", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("RangedAttack", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info16);
            // Dodge sits apart from DebugDodge at index 1; they are two separate int properties,
            // each with its own JSON key.
            var info17 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).Dodge, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).Dodge = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "Dodge", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("Dodge", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info17);
            // TargetDies is written at index 18, using the same lookup by name, binding flags and
            // int return type for attribute discovery.
            var info18 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).TargetDies, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).TargetDies = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "TargetDies", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("TargetDies", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info18);
            // CriticalHit is a separate property from DebugCritical and SpecialCritical. Each of
            // the three has its own key and getter, and changing one does not affect the others.
            var info19 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).CriticalHit, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).CriticalHit = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "CriticalHit", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("CriticalHit", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info19);
            // InflictAilment is written at index 20. The enum-as-string setting on the context
            // does not apply here, because the property is typed int and not an enum.
            var info20 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).InflictAilment, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).InflictAilment = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "InflictAilment", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("InflictAilment", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info20);
            // Cutoff is the last int property, at index 21. Its position just before Unnamed fixes
            // where it appears in the written object.
            var info21 = new JsonPropertyInfoValues<int>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).Cutoff, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).Cutoff = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "Cutoff", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("Cutoff", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info21);
            // Unnamed is the only byte[] property. With Converter left null, the options' byte
            // array handling writes it as a base64 string, so the bytes {1, 2, 3} appear as
            // "AQID". Reading expects a base64 string back, not a JSON array of numbers.
            var info22 = new JsonPropertyInfoValues<byte[]>
            { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::SF2.Core.Battle.BattlesceneFrame), Converter = null, Getter = static obj => ((global::SF2.Core.Battle.BattlesceneFrame)obj).Unnamed, Setter = static (obj, value) => ((global::SF2.Core.Battle.BattlesceneFrame)obj).Unnamed = value, IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null, PropertyName = "Unnamed", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::SF2.Core.Battle.BattlesceneFrame).GetProperty("Unnamed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(byte[]), global::System.Array.Empty<global::System.Type>(), null) }
            ;
            // Fills the final slot, index 22. With this call every one of the 23 slots is
            // assigned, so the returned array has no null entries.
            properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info22);
            // Like CombatantHp, Unnamed is marked as never null for reading and writing. When the
            // options respect nullable annotations, a null array on write or a JSON null on read
            // throws.
            properties[22].IsGetNullable = false;
            properties[22].IsSetNullable = false;
            // Hands back the completed array. JSON property order follows the array index, from
            // CombatantHp first to Unnamed last.
            return properties;
        }
    }
}
