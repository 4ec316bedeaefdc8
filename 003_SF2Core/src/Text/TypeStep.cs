namespace SF2.Core.Text;

/// <summary>One step of typing a dialogue window: the page as it then stands and how long it shows.</summary>
public sealed record TypeStep(DialoguePage Page, int Frames, TypeKind Kind, bool Arrow, byte Symbol);
