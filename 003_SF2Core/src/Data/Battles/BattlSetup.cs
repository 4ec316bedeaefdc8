using System.Collections.Immutable;

namespace SF2.Core.Data.Battles;

/// <summary>
/// A move-to-AI-point order keeps only the low four bits as its index, so orders can reach at most
/// the first 16 AiPoints.
/// </summary>
public sealed record BattleSetup(
    int Battle,
    ImmutableArray<AllyPlacement> Allies,
    ImmutableArray<EnemyPlacement> Enemies,
    ImmutableArray<AiRegion> Regions,
    ImmutableArray<AiPoint> AiPoints);

public sealed record AllyPlacement(
    int EntityIndex,
    int X,
    int Y,
    int AiCommandSet,
    Battle.ItemSlot Item,
    PlacementBehavior Behavior);

public sealed record EnemyPlacement(
    int EnemyIndex,
    int X,
    int Y,
    int AiCommandSet,
    Battle.ItemSlot Item,
    PlacementBehavior Behavior);

/// <summary>
/// Starting AI orders and regions of a placed unit, together with its spawn
/// and activation settings.
/// </summary>
public sealed record PlacementBehavior(
    MoveOrder PrimaryOrder,
    int PrimaryRegion,
    MoveOrder SecondaryOrder,
    int SecondaryRegion,
    ushort InitializationType)
{
    /// <summary>
    /// Low four bits of <see cref="InitializationType"/>.
    /// </summary>
    public SpawnFlags Spawn => (SpawnFlags)(InitializationType & 0x0F);

    /// <summary>
    /// <see cref="InitializationType"/> with its bytes swapped, masked to the low 12 bits.
    /// </summary>
    public ushort InitialActivation => (ushort)((InitializationType >> 8 | InitializationType << 8) & 0x0FFF);
}

/// <summary>
/// Every byte value is accepted; kind and target are decoded only when read.
/// </summary>
public readonly record struct MoveOrder(byte Raw)
{
    /// <summary>Raw value 0xFF: no order.</summary>
    public static readonly MoveOrder None = new(0xFF);

    /// <summary>
    /// 0xFF is tested first because it also has bits 0x40 and 0x80 set. 0x40 takes precedence over
    /// 0x80, so 0xC0 is an area guard. Any other value is a move to an AI point: 0x23 targets point
    /// 3.
    /// </summary>
    public MoveOrderKind Kind => Raw == 0xFF ? MoveOrderKind.None
        : (Raw & 0x40) != 0 ? MoveOrderKind.AreaGuard
        : (Raw & 0x80) != 0 ? MoveOrderKind.MoveToCoordinates
        : MoveOrderKind.MoveToAiPoint;

    /// <summary>
    /// The order's target: -1 for no order, the AI point index for a move to an AI point,
    /// otherwise the raw value.
    /// </summary>
    public int Target => Kind switch
    {
        MoveOrderKind.None => -1,
        MoveOrderKind.MoveToAiPoint => Raw & 0x0F,
        _ => Raw
    };
}
