using System;
using System.Collections.Generic;
using SF2.Core.Field;

namespace SF2.Core.Game.Rules;

/// <summary>
/// The dialogue words a scripted line shows: the names and the number, stored in the field
/// state before the message is emitted.
/// </summary>
public static class FieldText
{
    /// <summary>
    /// Stores the words the next scripted line will show, without emitting anything.
    /// </summary>
    public static void SetDialogueWords(ServiceContext context, IReadOnlyList<int> names, long? number = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(names);

        FieldState? field = context.State.Field;
        // Without field state nothing is stored, but Say still emits its message.
        if (field is null)
        {
            return;
        }

        // Names are written from slot 0; later slots keep their earlier words.
        for (int slot = 0; slot < names.Count; slot++)
        {
            field.DialogueNames[slot] = names[slot];
        }

        if (number is { } value)
        {
            // Negative numbers wrap; example: -1 is stored as 4294967295. A null number leaves the
            // stored one as it was.
            field.DialogueNumber = (uint)value;
        }
    }

    public static void Say(
        ServiceContext context,
        int line,
        IReadOnlyList<int>? names = null,
        long? number = null,
        int? portrait = null)
    {
        ArgumentNullException.ThrowIfNull(context);

        IReadOnlyList<int> words = names ?? [];

        // The words are stored before the message is emitted, so the line can read them.
        SetDialogueWords(context, words, number);

        context.Emit(new MessageShown(line, words, number, portrait));
    }
}
