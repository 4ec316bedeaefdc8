namespace SF2.Core.Text;

/// <summary>One step of typing a dialogue window: the page as it then stands and how long it shows.</summary>
/// <param name="Page">The window after the step.</param>
/// <param name="Frames">The frames the step holds; 0 for a wait for a button.</param>
/// <param name="Kind">What the step does.</param>
/// <param name="Arrow">Whether the wait shows the arrow.</param>
/// <param name="Symbol">The glyph drawn by a <see cref="TypeKind.Glyph"/> step; 0 otherwise.</param>
public sealed record TypeStep(DialoguePage Page, int Frames, TypeKind Kind, bool Arrow, byte Symbol);
