using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace SF2.Core.Game;

/// <summary>
/// What the routine running a service can see and do, besides the game state
///
/// <see cref="Ask{TAnswer}"/> puts a question to whatever is driving the
/// service, <see cref="Emit"/> records what the game is drawing, in the order
/// it draws it, and <see cref="State"/> is the game behind the service
///
/// When a question has no answer yet, the routine stops there; once it is
/// answered, the routine starts again from the top with all the answers so
/// far. Everything before a question must therefore be safe to do again
/// </summary>
public sealed class ServiceContext
{
    /// <summary>
    /// Answers pair with questions by position: the nth Ask takes the nth answer.
    /// </summary>
    private readonly IReadOnlyList<Answer> _answers;
    private readonly List<Question> _asked = [ ];
    private readonly List<GameEvent> _events = [ ];

    internal ServiceContext(GameState state, IReadOnlyList<Answer> answers)
    {
        State    = state;
        _answers = answers;
    }

    public GameState State { get; }

    /// <summary>What has been asked of the service, in order</summary>
    internal IReadOnlyList<Question> Asked => _asked;

    /// <summary>Everything drawn so far, in order</summary>
    internal IReadOnlyList<GameEvent> Events => _events;

    /// <summary>Put a question to the service</summary>
    /// <param name="question">The question</param>
    /// <returns>The answer the service was driven with</returns>
    /// <remarks>
    /// If the service is not driven with enough answers (<see cref="ServiceResult.Pending"/>),
    /// this does not return: control leaves the routine at this point
    /// </remarks>
    /// <exception cref="AnswerKindException">
    /// The service was given an answer of the wrong kind for this question
    /// </exception>
    public TAnswer Ask<TAnswer>(Question<TAnswer> question)
        where TAnswer : Answer
    {
        ArgumentNullException.ThrowIfNull(question);

        // The position is the count of questions asked so far in this run, so every replay must
        // ask in the same order.
        int index = _asked.Count;

        // Recorded before the answer check, so the question that suspends the run is still in
        // Asked; ServiceRun.Run leaves it out of AnswersUsed.
        _asked.Add(question);

        if (index >= _answers.Count)
        {
            // Unwinds the routine up to ServiceRun.Run; a routine that catches Exception around an
            // Ask would swallow this and run on without the answer.
            throw new Suspended(question);
        }

        if (_answers[index] is not TAnswer answer)
        {
            // The driver gave an answer of the wrong kind for this question
            throw new AnswerKindException(index, question, _answers[index]);
        }

        return answer;
    }

    /// <summary>What the screen is told, in the order it is told it</summary>
    /// <returns>The event told.</returns>
    public GameEvent Emit(GameEvent gameEvent)
    {
        ArgumentNullException.ThrowIfNull(gameEvent);

        // Events are rebuilt from scratch on every replay; ServiceRun keeps only those past the
        // last count.
        _events.Add(gameEvent);
        return gameEvent;
    }

    /// <summary>
    /// Internal so only ServiceRun.Run catches it.
    /// </summary>
    internal sealed class Suspended : Exception
    {
        public Suspended(Question question)
            : base("the service is waiting for an answer")
        {
            Question = question;
        }

        public Question Question { get; }
    }
}

/// <summary>
/// What a service is told when the pairing of a question and its answer breaks
/// </summary>
public sealed class AnswerKindException : ArgumentException
{
    /// <summary>The answer at <paramref name="index"/> is not the kind <paramref name="question"/> takes.</summary>
    public AnswerKindException(int index, Question question, Answer answer)
        : base($"answer {index} is a {answer.GetType().Name}, and the question {question.GetType().Name} takes a {question.AnswerType.Name}")
    {
        Index = index;
        Question = question;
        Answer = answer;
    }

    public int Index { get; }

    public Question Question { get; }

    public Answer Answer { get; }
}
