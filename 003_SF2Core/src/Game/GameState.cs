using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Field;

namespace SF2.Core.Game;

/// <summary>
/// Everything the game keeps between two screens: the saved battle state, the
/// player's options and counters, the marathon progress and the field.
/// </summary>
public sealed class GameState
{
    /// <summary>
    /// The battle state the game is saved with.  Mutable because the sessions
    /// write what a battle changes back into it.
    /// </summary>
    public BattleState Saved { get; set; } = new();

    /// <summary>The type the player chose at the name screen.</summary>
    public PlayerVehicle PlayerType { get; set; }

    /// <summary>The map the party returns to after a defeat.</summary>
    public int EgressMap { get; set; }

    /// <summary>The raft's placement.</summary>
    public RaftPlacement Raft { get; set; } = new(0, 0, 0);

    /// <summary>The message speed option.</summary>
    public int MessageSpeed { get; set; }

    /// <summary>The option that turns off battle messages.</summary>
    public bool NoBattleMessages { get; set; }

    /// <summary>The elapsed time of a suspended battle.</summary>
    public uint SuspendedBattleSeconds { get; set; }

    public uint SpecialBattleRecord { get; set; }

    /// <summary>
    /// Four slots by default. The clone copies the array element by element, so a copy's orders can
    /// change without touching the original's. A save file may replace the array with one of
    /// another length.
    /// </summary>
    public int[] MithrilOrders { get; set; } = new int[4];

    /// <summary>Map steps since the last random battle.</summary>
    public int StepCounter { get; set; }

    /// <summary>
    /// The marathon this game is running through, or null for a plain game.
    /// A new game starts with this null: <see cref="MarathonSession.Begin"/>
    /// is the act of beginning one.
    /// </summary>
    public MarathonProgress? Marathon { get; set; }

    /// <summary>The overworld, or null when there is none.</summary>
    public FieldState? Field { get; set; }

    /// <summary>
    /// The JSON serializer and the clone's object initialiser both build states through this
    /// constructor, so every property starts at its initialiser.
    /// </summary>
    public GameState() { }
}
