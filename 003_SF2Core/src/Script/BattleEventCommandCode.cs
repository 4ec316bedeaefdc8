namespace SF2.Core.Script;

/// <summary>Opcodes of actscript commands, as ints for the command records' bases.</summary>
public static class BattleEventCommandCode
{
}
