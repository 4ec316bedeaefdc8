/*
 * Enums, frame and lead constants, and one text interface for battle scenes, field turns and map
 * cells. All the numbers are const, so C# copies them into each caller at compile time, and a
 * changed value reaches only recompiled code.
 */
using System.Collections.Immutable;
using SF2.Core.Battle.Loop;
using SF2.Core.Text;

namespace SF2.Core.Data.Graphics;

public enum BattlesceneMark
{
    AllyFigureLoaded,
    EnemyFigureLoaded,
    AllyStatusCleared,
    EnemyStatusCleared,
    AllyStatusApplied,
    EnemyStatusApplied,
    AllySwitchedIn,
    EnemySwitchedIn,
    AllyIdled,
    EnemyIdled,
    AllyAlone,
    EnemyAlone,
    EnemyPutBack,
}

public enum CursorFlightKind
{
    ToUnit,
    ToUnitAfterLoad,
    ToTarget,
}

/// <summary>
/// Separate durations, each named in frames and never summed here: opening and then closing the
/// mini status, for example, takes 6 + 5 = 11 frames.
/// </summary>
public static class FieldTurnTiming
{
    public const int MiniStatusOpenFrames = 6;
    public const int MiniStatusCloseFrames = 5;
    public const int LandEffectOpenFrames = 5;
    public const int LandEffectCloseFrames = 5;
    public const int CursorStartFrames = 3;
    public const int AiComputeFrames = 10;
    public const int LandEffectToWalkStart = 11;
    public const int WalkEndToTargeting = 7;
    public const int TargetPauseFrames = 15;
    public const int TargetViewWaitFrames = 2;
    public const int TargetSendFrames = 3;
    public const int TargetToSceneFrames = 6;
    public const int StayAfterWalkFrames = 6;
    public const int SceneToNextTurnFrames = 1;
}

/// <summary>
/// Lead counts for each window kind; MemberStatus at 9 stands far above the rest, which range from
/// 1 to 3.
/// </summary>
public static class FieldWindowLeads
{
    public const int MiniStatus = 2;
    public const int LandEffect = 1;
    public const int DiamondMenu = 3;
    public const int MembersList = 2;
    public const int MemberStatus = 9;
    public const int Minimap = 1;
    public const int Settings = 1;
    public const int YesNo = 2;
    public const int Dialogue = 1;
    public const int Close = 1;
    public const int MiniStatusTarget = 1;
}

/// <summary>
/// NewWindow gives a DialogueWindow, and Type takes that window with a message and a message speed
/// and returns the typing steps as an immutable array.
/// </summary>
public interface IBattlesceneText
{
    DialogueWindow NewWindow();

    ImmutableArray<TypeStep> Type(DialogueWindow window, BattlesceneMessage message, int messageSpeed);
}

public enum MapBlockCopyKind
{
    None,
    Show,
    Hide,
}

/// <summary>
/// The passage of a map cell. Open to Blocked are the layout word's two passage bits (bits
/// 14-15) as codes 0 to 3.
/// </summary>
public enum MapCellPassage
{
    /// <summary>
    /// Open through Blocked take the default values 0 to 3, so casting a decoded two-bit code gives
    /// the matching member directly; keep these four first and in this order.
    /// </summary>
    Open,
    StairsDown,
    StairsUp,
    Blocked,

    /// <summary>
    /// A second staircase rising to the right, which matches only its own kind. No passage code
    /// decodes to it.
    /// </summary>
    StairsUpAlt = 4,
}

public enum MapCellTrigger
{
    None,
    Door,
    BlockCopyShow,
    BlockCopyHide,
    Warp,
    ZoneEvent,
    Chest,
    Searchable,
    Layer2,
    Layer0,
    Counter,
    Vase,
    Barrel,
    Bookshelf,
    CaravanBoarding,
    RaftBoarding,
}

public enum NeutralEntityPose
{
    Standing,
    LyingLeft,
    Motionless,
    WhirlsInWater,
}

/// <summary>
/// The members are powers of two, so they combine as bits: Up with Right is 1 | 8 = 9.
/// </summary>
[Flags]
public enum PadDirections
{
    None = 0,
    Up = 1,
    Down = 2,
    Left = 4,
    Right = 8,
}

public enum SceneWait
{
    AnyButton,
    ActionButton,
    WaitForButton,
}

public enum SpellTint
{
    None,
    Red,
    Greyscale,
    Dim,
    Dark,
    Apollo,
}

public enum StatusEffectKind
{
    Curse,
    Poison,
    Muddle,
    Silence,
    Stun,
    Sleep,
    Attack,
    Boost,
    Slow,
}

/// <summary>
/// These are plain int constants 0 to 4 rather than an enum, and they are separate from
/// StatusEffectKind, whose members have no explicit values.
/// </summary>
public static class StatusKinds
{
    public const int None = 0;
    public const int Silence = 1;
    public const int Dizzy = 2;
    public const int Sleep = 3;
    public const int Stun = 4;
}

public enum WalkScript
{
    Standing,
    Walking,
}
