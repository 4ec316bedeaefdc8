/*
 * Parameterless command whose base receives only the ControlCaravan kind, cast to int.
 */
namespace SF2.Core.Script;

public sealed record ActControlCaravan : ActCommand
{
    public ActControlCaravan() : base((int)ActCommandKind.ControlCaravan)
    {
    }
}
