namespace SF2.Core.Battle.Loop;

/// <summary>An item-menu entry's resolved spell reference.</summary>
public sealed record ItemSpell(int Spell, int Level, string Name);
