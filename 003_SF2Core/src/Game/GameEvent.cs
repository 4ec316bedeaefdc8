using System.Collections.Generic;

namespace SF2.Core.Game;

/// <summary>Something the game shows or does that a front end answers.</summary>
public abstract record GameEvent;

/// <summary>
/// A message line shown in the text window, with the names it substitutes, an optional number
/// and an optional portrait.
/// </summary>
public sealed record MessageShown(
    int Line,
    IReadOnlyList<int>? Names = null,
    long? Number = null,
    int? Portrait = null) : GameEvent
{
    /// <summary>The names the line substitutes; none when the caller gives none.</summary>
    public IReadOnlyList<int> Names { get; init; } = Names ?? [];
}

/// <summary>The text window closed.</summary>
public sealed record MessageWindowClosed : GameEvent;

/// <summary>The dialogue closed.</summary>
public sealed record MessageDialogueClosed : GameEvent;
