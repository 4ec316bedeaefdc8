/*
 * Defines an immutable script event whose only data is the MapPalette that replaces the current
 * one.
 */
namespace SF2.Core.Script;

public sealed record MapPaletteReplaced(MapPalette Palette) : ScriptEvent;
