/*
 * Map event instruction records for calling a routine with an argument, opening a shop and setting
 * the egress map; the first two end control only as tail calls.
 */
namespace SF2.Core.Field.Events;

/// <summary>
/// 0x57 InvokeMapEventWithArgument.
/// </summary>
public sealed record MapEventCallWithArgument(MapEventRoutine Routine, int Argument, bool TailCall)
    : MapEventInstruction
{
    public override bool EndsControl => TailCall;
}

public sealed record MapEventOpenShop(int Shop, bool TailCall) : MapEventInstruction
{
    public override bool EndsControl => TailCall;
}

public sealed record MapEventSetEgressMap(int Map) : MapEventInstruction;
