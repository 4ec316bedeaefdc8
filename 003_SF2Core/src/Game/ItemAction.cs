namespace SF2.Core.Game;

/// <summary>What the members list is choosing a member for.</summary>
public enum ItemAction
{
    None,
    Use,
    Give,
    Drop,
    Equip,
}
