/*
 * Names the addresses of the state the handler bodies use. All are int except MapEventReloadMap, a
 * uint whose value $100FF does not fit in 16 bits.
 */
namespace SF2.Import.MapSetups;

/// <summary>
/// Where the handler bodies keep their state.
/// </summary>
internal static class HandlerState
{
    public const int CurrentShopIndex = 0xB6D2;

    public const int CurrentSpeechSfx = 0xB09C;

    public const int SpeechSfxCopy = 0xB09E;

    public const int CurrentPortrait = 0xB0A0;

    public const int DialogueNameIndex1 = 0xB6E8;

    public const int MessageSpeed = 0xF717;

    public const int EgressMap = 0xF719;

    public const int ExplorationEntities = 0xAF22;

    public const int MapEventType = 0xA84A;

    public const uint MapEventReloadMap = 0x100FF;

    public const int EntityData = 0xA902;
}
