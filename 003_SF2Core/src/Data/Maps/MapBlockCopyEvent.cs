/*
 * Describes one block copy as an immutable value: a trigger position, a source position with Width
 * and Height, and a destination position, all as ints.
 */
namespace SF2.Core.Data.Maps;
public sealed record MapBlockCopyEvent
{
    public int TriggerX { get; init; }

    public int TriggerY { get; init; }

    public int SourceX { get; init; }

    public int SourceY { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public int DestX { get; init; }

    public int DestY { get; init; }

    /// <summary>
    /// Stores all eight values unchanged; Deconstruct returns them in this same order, and since
    /// every value is an int, a swapped pair would compile without error.
    /// </summary>
    public MapBlockCopyEvent(int TriggerX, int TriggerY, int SourceX, int SourceY, int Width, int Height, int DestX, int DestY)
    {
        this.TriggerX = TriggerX;
        this.TriggerY = TriggerY;
        this.SourceX = SourceX;
        this.SourceY = SourceY;
        this.Width = Width;
        this.Height = Height;
        this.DestX = DestX;
        this.DestY = DestY;
    }

    public void Deconstruct(out int TriggerX, out int TriggerY, out int SourceX, out int SourceY, out int Width, out int Height, out int DestX, out int DestY)
    {
        TriggerX = this.TriggerX;
        TriggerY = this.TriggerY;
        SourceX = this.SourceX;
        SourceY = this.SourceY;
        Width = this.Width;
        Height = this.Height;
        DestX = this.DestX;
        DestY = this.DestY;
    }
}
