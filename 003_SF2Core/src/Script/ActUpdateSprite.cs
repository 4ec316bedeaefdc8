/*
 * Command with no fields of its own; it passes only the UpdateSprite kind to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActUpdateSprite : ActCommand
{
    public ActUpdateSprite() : base((int)ActCommandKind.UpdateSprite)
    {
    }
}
