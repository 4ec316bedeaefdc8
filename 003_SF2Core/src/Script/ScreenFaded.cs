/*
 * Defines an immutable script event whose only data is the ScreenFade value describing the fade.
 */
namespace SF2.Core.Script;

public sealed record ScreenFaded(ScreenFade Fade) : ScriptEvent;
