/*
 * Unconditional branch command that exposes its label as Target and reports EndsFlow as true.
 */
namespace SF2.Core.Script;

public sealed record ActBranch(ActLabel To) : ActCommand(BattleEventCommandCode.Branch)
{
    public override ActLabel? Target => To;
    public override bool EndsFlow => true;
}
