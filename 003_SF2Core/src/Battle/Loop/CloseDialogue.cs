/*
 * Step with no data, so all its instances compare equal as records.
 */
namespace SF2.Core.Battle.Loop;

public sealed record CloseDialogue : BattlesceneStep;
