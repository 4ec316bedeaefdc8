/*
 * Holds fixed ROM addresses, counts and byte offsets used to locate graphics data. The three
 * pointer cells sit four bytes apart from $64000, and each is a long holding a table's address, so
 * the tables themselves are found by reading these cells.
 */
namespace SF2.Import.Graphics;

/// <summary>Where the graphics tables live</summary>
public static class GraphicsTableLocations
{
    /// <summary>Long cell holding the address of <c>TilesetTable</c></summary>
    public const uint PointerToTilesetTable = 0x64000;

    /// <summary>
    /// This is the second long cell, four bytes after PointerToTilesetTable.
    /// </summary>
    public const uint PointerToPaletteTable = 0x64004;

    public const uint PointerToMapTable = 0x64008;

    public const int MapCount = 79;

    public const int TilesetCount = 115;

    public const int PaletteCount = 16;

    public const int MapHeaderSize = 6;

    public const uint MapBlocksPointer = 6;

    public const uint MapLayoutPointer = 10;

    public const uint MapFlagBlockCopiesPointer = 18;

    public const uint MapChestItemsPointer = 34;

    public const uint MapAnimationsPointer = 42;

    /// <summary>The map sprite pointers</summary>
    public const uint MapSpritePointers = 0xC8000;

    public const int MapSpriteCount = 240;

    public const int MapSpriteArtCount = 237;

    /// <summary>The base palette</summary>
    public const uint BasePalette = 0x309E;
}
