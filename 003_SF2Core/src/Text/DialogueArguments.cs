namespace SF2.Core.Text;

/// <summary>What a dialogue string's control codes fill in.</summary>
public sealed record DialogueArguments(
    int First,
    int Second,
    long? Number,
    Func<int, string> Combatant,
    Func<int, string> Spell,
    Func<int, string> Item,
    Func<int, string> Class,
    string Leader,
    IReadOnlyList<int>? Names);
