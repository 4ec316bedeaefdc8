namespace SF2.Core.Script;

/// <summary>Opcodes of map script commands, as ints for the command records' bases.</summary>
public static class Opcode
{
}
