using System.Text.Json.Serialization;
using SF2.Core.Battle;
using SF2.Core.Field;
using SF2.Core.Game;

namespace SF2.Core.Serialization;

/// <summary>
/// Source-generated JSON context for Native-AOT serialization.
/// <para>
/// Reflection-based <c>JsonSerializer.Serialize(value, options)</c> fails under
/// PublishAot; callers must go through this context. Adding a new
/// serialized type means adding a <c>[JsonSerializable]</c> entry here so the
/// generator emits the matching metadata.
/// </para>
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(GameState))]
[JsonSerializable(typeof(BattleState))]
[JsonSerializable(typeof(SF2.Core.Game.SaveDocument))]
[JsonSerializable(typeof(SF2.Core.Game.SaveGame.Envelope))]
public partial class Sf2JsonContext : JsonSerializerContext;
