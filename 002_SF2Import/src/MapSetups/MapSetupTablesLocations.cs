/*
 * Holds the bounds of the map setup table, its marker values, its record sizes in bytes and
 * several 68000 instruction words. EndOfTable and EndOfMap are word markers, while DefaultEntry
 * and Wildcard are byte values.
 */
namespace SF2.Import.MapSetups;

/// <summary>Where the map setup tables start and end in ROM</summary>
public static class MapSetupTablesLocations
{
    /// <summary><c>MapSetups</c> by offset</summary>
    public const uint MapSetups = 0x4F6E2;

    public const uint MapSetupsEnd = 0x4FA70;

    public const int EndOfTable = 0xFFFF;

    public const int EndOfMap = 0xFFFD;

    public const int DefaultEntry = 0xFD;

    public const int Wildcard = 0xFF;

    public const int SectionPointers = 6;

    public const int EntityRecordSize = 8;

    /// <summary>
    /// Keeps the low six bits, so coordinates run 0-63 and $45 becomes 5.
    /// </summary>
    public const int EntityCoordinateMask = 0x3f;

    public const int EntityEventSize = 4;

    public const int ZoneEventSize = 4;

    public const int ItemEventSize = 6;

    public const int AreaDescriptionSize = 6;

    public const uint DisplayAreaDescription = 0x47722;

    public const int MoveBaseTextToD3 = 0x363C;

    public const int LeaTable = 0x41FA;

    public const int Nop = 0x4E71;

    public const int JumpAbsolute = 0x4EF9;

    public const int Rts = 0x4E75;
}
