using SF2.Core.Data.MapSetups;

namespace SF2.Core.Field.Events;

/// <summary>
/// 0x62.SetMessageSpeed.
/// </summary>
/// <param name="Speed">$58, 0 is fast, 1 is normal, 2 is slow</param>
public sealed record MapEventSetMessageSpeed(int Speed) : MapEventInstruction;

/// <summary>
/// 0x63.SaveMessageSpeed.
/// </summary>
public sealed record MapEventRememberMessageSpeed : MapEventInstruction;

/// <summary>
/// 0x64.LoadMessageSpeed.
/// </summary>
public sealed record MapEventRestoreMessageSpeed : MapEventInstruction;

/// <summary>
/// 0x6C.ReloadMapAfter
/// </summary>
public sealed record MapEventQueueMapReload : MapEventInstruction;

/// <summary>
/// 0x6D.ClearPartyMembersInEvent
/// </summary>
public sealed record MapEventClearFollowers : MapEventInstruction;

/// <summary>
/// 0x6E.SetCharacterTalkSpeaker.
/// </summary>
/// <param name="Entity">$00 = none, $FE = controlled character, else entity index</param>
public sealed record MapEventSpeaker(int Entity) : MapEventInstruction;

/// <summary>
/// 0x6F.SaveCharacterTalk.
/// </summary>
public sealed record MapEventSaveSpeech : MapEventInstruction;

/// <summary>
/// 0x70.ClearCharacterTalk.
/// </summary>
public sealed record MapEventClearSpeech : MapEventInstruction;

/// <summary>
/// 0x71.RestoreCharacterTalk.
/// </summary>
public sealed record MapEventRestoreSpeech : MapEventInstruction;

/// <summary>
/// 0x72.SetCharacterTalkName.
/// </summary>
/// <param name="Name">$59, the text pointer index</param>
public sealed record MapEventSetDialogueName(int Name) : MapEventInstruction;

/// <summary>
/// 0x73.ClearCharacterTalkName.
/// </summary>
public sealed record MapEventClearDialogueName : MapEventInstruction;

/// <summary>
/// Stands for an event body run by the engine code that Handler refers to, not by further script
/// instructions. Because EndsControl is fixed to true whatever the handler is, this instruction has
/// to be the last one on its path of the script; nothing placed after it belongs to the same
/// control flow.
/// </summary>
public sealed record MapEventNativeBody(MapEventHandlerRef Handler) : MapEventInstruction
{
    // Native bodies always end the control flow of the event.
    public override bool EndsControl => true;
}
