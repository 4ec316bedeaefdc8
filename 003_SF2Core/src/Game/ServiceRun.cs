using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace SF2.Core.Game;

/// <summary>
/// A service that is driven through a sequence of answers
///
/// It keeps the entry state and the answers offered so far. Every call to
/// <see cref="Answer"/> runs the routine again from the entry state with all the
/// answers, checks that the earlier steps were replayed the same way, and gives
/// only the events that are new since the last run
/// </summary>
public sealed class ServiceRun
{
    private readonly ServiceRoutine    _routine;
    /// <summary>
    /// Each run starts from this copy, so state changed by one run never reaches the next.
    /// </summary>
    private readonly GameState         _entry;
    /// <summary>
    /// Null until Start, which is what Started tests.
    /// </summary>
    private          ServiceResult?    _last;

    /// <summary>Every answer offered so far, in order</summary>
    private readonly List<Answer>   _answers = [ ];

    /// <summary>Everything the screen has been given, as far as <see cref="Start"/> and <see cref="Answer"/> last gave it</summary>
    private readonly List<GameEvent> _log    = [ ];

    /// <summary>Takes a copy of the game state the service runs on</summary>
    public ServiceRun(ServiceRoutine routine, GameState entry)
    {
        ArgumentNullException.ThrowIfNull(routine);
        ArgumentNullException.ThrowIfNull(entry);

        _routine = routine;
        // Copied so later changes to the caller's state do not change replays.
        _entry = GameStateCopy.Clone(entry);
    }

    /// <summary>Whether the service has been started</summary>
    public bool Started => _last is not null;

    /// <summary>No more answers are wanted: the service had what it needed</summary>
    public bool Finished => _last is { Finished: true };

    /// <summary>What is being waited for, when <see cref="Finished"/> is false</summary>
    public Question? Pending => _last?.Pending;

    /// <summary>The game as of the last run, or the entry state before the first</summary>
    public GameState State => _last?.State ?? _entry;

    /// <summary>Every answer the service has had, in order</summary>
    public IReadOnlyList<Answer> Answers => _answers;

    /// <summary>Everything the routine emitted, in order, as far as what has been answered</summary>
    public IReadOnlyList<GameEvent> Log  => _log;

    /// <summary>Starts the service; what the screen was told the first time through</summary>
    public IReadOnlyList<GameEvent> Start() => !Started ? Commit(Run(_routine, _entry, _answers))
                                                        : throw new System.InvalidOperationException("the service has already started");

    /// <summary>
    /// Offers the service another answer and gives its next batch of events
    ///
    /// Only the events beyond those already given are returned. A service that has
    /// nothing new to say gives an empty batch
    /// </summary>
    public IReadOnlyList<GameEvent> Answer(Answer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // Only a pending question can be answered; an unstarted or finished service throws.
        Question? waited = Pending;

        if (waited is null)
        {
            throw new System.InvalidOperationException(Started ? "the service has finished" : "the service has not started");
        }

        // A wrong kind of answer is refused here, before any run, so it is never stored.
        if (!waited.AnswerType.IsInstanceOfType(answer))
        {
            throw new System.ArgumentException(
                $"{waited.GetType().Name} is answered with a {waited.AnswerType.Name}, not a {answer.GetType().Name}", nameof(answer));
        }

        // The answer is stored only after the run and Commit succeed; if either throws, the
        // answers are unchanged and the question can be answered again.
        IReadOnlyList<GameEvent> batch = Commit(Run(_routine, _entry, _answers.Append(answer).ToImmutableArray()));

        _answers.Add(answer);

        return batch;
    }

    /// <summary>Runs a service once, with a snapshot of the game behind it</summary>
    /// <remarks>
    /// Calls the routine with a copy of the snapshot, so the caller's game is never affected
    /// </remarks>
    public static ServiceResult Run(ServiceRoutine routine, GameState entry, IReadOnlyList<Answer> answers)
    {
        ArgumentNullException.ThrowIfNull(routine);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(answers);

        // The routine gets a copy, so entry is the same for every replay.
        ServiceContext context = new(GameStateCopy.Clone(entry), answers);
        Question?      pending = null;
        int            used;

        try
        {
            // Any exception other than Suspended, an AnswerKindException included, leaves Run.
            routine(context);
        }
        catch (ServiceContext.Suspended suspended)
        {
            pending = suspended.Question;
        }

        // The question that suspended the routine was only looked at, not answered
        used = (pending is null ? context.Asked.Count : context.Asked.Count - 1);

        return new ServiceResult(
            context.State,
            context.Events.ToImmutableArray(),
            context.Asked.ToImmutableArray(),
            pending,
            used);
    }

    // Keeps only what the run adds to what has already been shown, after checking that the
    // run asked the same kinds of questions as before and emitted at least as many events
    private IReadOnlyList<GameEvent> Commit(ServiceResult result)
    {
        ServiceResult? previous = _last;

        // The new run must ask at least the earlier questions, of the same types in the same
        // order, and emit at least as many events. With 2 questions and 5 events before, a run
        // asking 1 question or emitting 4 events is refused.
        if (previous is not null
            && !(previous.Asked.Count <= result.Asked.Count
                 && previous.Asked.Select(q => q.GetType())
                    .SequenceEqual(result.Asked.Take(previous.Asked.Count).Select(q => q.GetType()))
                 && previous.Events.Count <= result.Events.Count))
        {
            throw new System.InvalidOperationException("the service did not replay its earlier steps the same way: its routine is not deterministic");
        }

        // With 5 events shown before and 8 in this run, the batch is the last 3.
        int shown = _last?.Events.Count ?? 0;

        // Set only after the check passes, so a refused replay leaves the run as it was.
        _last = result;

        GameEvent[] batch = result.Events.Skip(shown).ToArray();

        _log.AddRange(batch);

        return batch;
    }
}
