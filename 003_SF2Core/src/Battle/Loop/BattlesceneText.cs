/*
 * Turns battle scene messages into typing steps for a dialogue window. The message's text id is
 * looked up in the text data, and its ids are turned into names through the four lookup functions
 * passed in.
 */
using System.Collections.Immutable;
using SF2.Core.Data.Graphics;
using SF2.Core.Text;

namespace SF2.Core.Battle.Loop;

/// <summary>Types the battle scene's messages into its dialogue window.</summary>
public sealed class BattlesceneText(TextData text, Func<int, string> combatant,
    Func<int, string> spell, Func<int, string> item, Func<int, string> cls)
    : IBattlesceneText
{
    public DialogueWindow NewWindow() => new(text.SymbolMap, text.Font, 2);

    /// <summary>The steps that type one battle message.</summary>
    public ImmutableArray<TypeStep> Type(DialogueWindow window, BattlesceneMessage message, int messageSpeed) =>
        window.Type(text.String(message.Text), Arguments(message), messageSpeed);

    /// <summary>
    /// The message's two ids and its number become the dialogue arguments. The lookups let the
    /// typer resolve combatant, spell, item and class names only when the text asks for them.
    /// </summary>
    public DialogueArguments Arguments(BattlesceneMessage message) => new(
        message.First, message.Second, message.Number,
        combatant, spell, item, cls, "", null);
}
