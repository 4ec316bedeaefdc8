using System;

namespace SF2.Core.Game;

/// <summary>
/// Host input-boundary requests: the engine asks, the answering host replies with an answer record. A question
/// names its answer via AnswerType.
/// </summary>
public abstract record Question
{
    /// <summary>The CLR answer type this question is promised to receive.</summary>
    public abstract Type AnswerType { get; }
}

/// <summary>The payload wrapper for questions with a typed reply.</summary>
/// <typeparam name="TAnswer">The promised answer type.</typeparam>
public abstract record Question<TAnswer> : Question where TAnswer : Answer
{
    /// <summary>Fixed by the type argument, not by the engine.</summary>
    public sealed override Type AnswerType => typeof(TAnswer);
}

/// <summary>Answer payload base.</summary>
public abstract record Answer;

/// <summary>
/// The diamond icon-menu question: the engine hands the menu and its initial choice as the cursor seed.
/// </summary>
public sealed record DiamondMenuQuestion(DiamondMenu Menu, DiamondChoice Initial = DiamondChoice.Up) : Question<DiamondMenuAnswer>;

/// <summary>The host's reply: null means B / no selection.</summary>
public sealed record DiamondMenuAnswer(DiamondChoice? Choice) : Answer;

/// <summary>A binary menu: the host answers with the held choice.</summary>
public sealed record YesNoQuestion : Question<YesNoAnswer>;

/// <summary>The host's reply: true when the player holds the affirmative.</summary>
public sealed record YesNoAnswer(bool Yes) : Answer;

/// <summary>
/// A numeric pick: the engine seeds the host with an initial value and the allowed Min..Max range.
/// </summary>
public sealed record NumberQuestion(int Initial, int Min, int Max) : Question<NumberAnswer>;

/// <summary>The host's reply: the picked value.</summary>
public sealed record NumberAnswer(int Value) : Answer;
