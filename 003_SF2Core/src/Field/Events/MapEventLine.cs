namespace SF2.Core.Field.Events;

/// <summary>
/// One line of a handler program: the labels that begin here — usually none, but
/// a handler's labels can stack on one line — and the instruction it runs.
/// </summary>
public sealed record MapEventLine(
    IReadOnlyList<MapEventLabel> Labels,
    MapEventInstruction Instruction);
