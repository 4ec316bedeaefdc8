using SF2.Core.Game;
namespace SF2.Host.Field;
/// <summary>Drives a committed <see cref="ServiceRun"/> as an overworld menu (docs/15).</summary>
public sealed class ServiceMenuRun(ServiceRun run) : IMenuRun
{
    /// <summary>
    /// Every member forwards to the wrapped run, so state, question and finish flag always come
    /// from it.
    /// </summary>
    public GameState State => run.State;
    public Question? Pending => run.Pending;
    public bool Finished => run.Finished;
    public IReadOnlyList<GameEvent> Start() => run.Start();
    public IReadOnlyList<GameEvent> Answer(Answer answer) => run.Answer(answer);
}
