using System.Text.Json.Serialization;
using SF2.Core.Battle;
using SF2.Core.Game;

namespace SF2.Core.Serialization;

/// <summary>
/// 源生成的 JSON 序列化上下文。
///
/// AOT 启动优化：
///   使用 Roslyn 源生成（System.Text.Json.SourceGeneration），为所有需要
///   序列化的类型生成静态的序列化/反序列化代码。
///   这确保：
///   1. AOT 编译时无需运行时反射（消除启动时的反射开销）
///   2. 编译时类型安全 — 无效属性类型会在编译期报错
///
/// 使用方式：
///   var json = JsonSerializer.Serialize(state, Sf2JsonContext.Default.GameState);
///   var state = JsonSerializer.Deserialize(json, Sf2JsonContext.Default.GameState);
/// </summary>
[JsonSerializable(typeof(GameState))]
[JsonSerializable(typeof(BattleState))]
[JsonSerializable(typeof(SaveDocument))]
[JsonSerializable(typeof(SaveGame.Envelope))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    UseStringEnumConverter = true)]
public partial class Sf2JsonContext : JsonSerializerContext;
