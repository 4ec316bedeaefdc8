namespace SF2.Core.Game;

/// <summary>What the members list is choosing a member for.</summary>
public enum ItemAction
{
    /// <summary>A member alone, with no item slot.</summary>
    None,

    /// <summary>A member and one of the items it holds, to use, pass or drop.</summary>
    Use,

    /// <summary>A member that gives one of its items away; a member with none is refused.</summary>
    Give,

    /// <summary>
    /// A member that receives <see cref="MembersListQuestion.Item"/>; a slot is picked only when the
    /// member's hands are full, for the exchange.
    /// </summary>
    Receive,

    /// <summary>A member whose equipment changes.</summary>
    Equip,
}
