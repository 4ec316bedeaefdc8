namespace SF2.Core.Text;

/// <summary>What a dialogue string's control codes fill in.</summary>
/// <param name="First">The name index the first name control takes when there is no <paramref name="Names"/> list.</param>
/// <param name="Second">The name index every later name control takes when there is no <paramref name="Names"/> list.</param>
/// <param name="Number">The number the number control writes.</param>
/// <param name="Combatant">A combatant's name by index (name controls and roster names).</param>
/// <param name="Spell">A spell's name by index.</param>
/// <param name="Item">An item's name by index.</param>
/// <param name="Class">A class's name by index.</param>
/// <param name="Leader">The force leader's name.</param>
/// <param name="Names">The name indices the name controls take in turn, the last one repeating; null to use First and Second.</param>
public sealed record DialogueArguments(
    int First,
    int Second,
    int Number,
    Func<int, string> Combatant,
    Func<int, string> Spell,
    Func<int, string> Item,
    Func<int, string> Class,
    string Leader,
    IReadOnlyList<int>? Names);
