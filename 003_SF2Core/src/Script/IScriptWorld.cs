using SF2.Core.Random;

namespace SF2.Core.Script;

/// <summary>
/// Explicit boundary between untouched script semantics and presentation.
/// World commands mutate deterministic save/map state. Text and battle start the
/// existing original resumable datastreams; implementations may render or skip
/// around those operations but must not alter their byte semantics.
/// </summary>
public interface IScriptWorld
{
    bool IsFlagSet(int flag);

    void SetFlag(int flag, bool value);

    int? TextCursor { get; set; }

    IReadOnlyList<int> DialogueNames { get; }

    void SetDialogueName(int slot, int value);

    uint? DialogueNumber { get; }

    void JoinForce(int ally);

    int ClassOf(int ally);

    void AddToBattleParty(int ally);

    void SetAiControl(int ally, bool aiControlled);

    void ResetAlliesBattleStats();

    bool IsInDefeatedList(int character);

    bool IsCharacterDead(int character);

    void AddDefeated(int character);

    void AddDefeatedAlliesWithNoPosition();

    void ReviveDefeated(int character);

    bool IsDeadAlly(int entity);

    bool IsEntityPresent(int entity);

    void SetEntityPosition(int entity, int x, int y, int facing);

    void SetEntityFacing(int entity, int facing);

    void SetEntitySprite(int entity, int sprite);

    void SetEntityLayer(int entity, int layer);

    void SetEntityDestination(int entity, int x, int y);

    (int X, int Y, int Facing)? MoveEntityNextToPlayer(int entity, int side);

    int? FaceEntityTowards(int entity, int towards);

    void SetEntityResizable(int entity, bool resizable);

    void HideEntity(int entity);

    int CreateEntity(int entity, int x, int y, int facing, int sprite);

    void StartEntityActscript(int entity, ActscriptRef actscript, bool wait);

    void StartEntityInlineActscript(
        int entity,
        IReadOnlyList<byte> actscript,
        bool wait);

    void StartEntityActions(
        int entity,
        IReadOnlyList<EntityAction> actions,
        bool wait);

    bool IsEntityIdle(int entity);

    void AddFollower(int follower, int leader, int offsetX, int offsetY);

    int LastFollower { get; }

    void QueueWarp(int map, int x, int y, int facing);

    void CopyBlocks(
        int sourceX,
        int sourceY,
        int width,
        int height,
        int destinationX,
        int destinationY);

    void CopyRoofBlocks(int x, int y);

    bool OpenDoor(int x, int y);

    void ResetMap();

    void LoadMap(int map);

    void ReloadMap();

    void LoadMapEntities(EntityListLabel list);

    void ReloadEntities(EntityListLabel list);

    void LoadMapSetupEntities(int x, int y, int facing);

    /// <summary>
    /// Presentation may insert input, render and audio frames here.
    /// </summary>
    void Yielded()
    {
    }
}

/// <summary>
/// The exact map-seeded DCReg_2 algorithm exposed by Map_PopulateBlock
/// and the interpreter's game action 0x6F. The seed is initialized with
/// the current map and advances after each use. The seed and values are
/// deterministic core state.
/// </summary>
public sealed class PresentationRandom : IActscriptRandom
{
    private ushort _seed;

    /// <summary>
    /// Only the low 16 bits of the map number seed the sequence, so map 3 gives seed 3 and map
    /// 70000 wraps to 4464.
    /// </summary>
    public PresentationRandom(int map) => _seed = (ushort)map;

    /// <summary>
    /// Writing Seed restores or replays the sequence from a saved point. It leaves Draws unchanged,
    /// so Draws counts every call over the object's life, not only those since the last seed.
    /// </summary>
    public ushort Seed { get => _seed; set => _seed = value; }

    public long Draws { get; private set; }

    public int Next(int count)
    {
        // Counted before drawing, so a call that throws still counts as a draw.
        Draws++;
        // The seed is passed by reference and advanced by each draw, so two instances built for
        // the same map yield identical sequences.
        return Sf2Random.Next(ref _seed, count);
    }
}
