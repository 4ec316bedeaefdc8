using SF2.Core.Battle;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// The cutscene's clock constants, each derived with the framebuffer's own
/// rendering lag and the enhanced build's <c>MessageSpeed[1]</c> set.
/// </summary>
public static class SceneTiming
{
    /// <summary>Both fight scenes' JUMP (ANM_0).</summary>
    public const int ScrollIn = 22, FigureStart = 22;
    /// <summary>The background's own top entry — the build first queues its
    /// EXEC at the entry's time minus 22.</summary>
    public const int BackgroundStart = -44;
    public const int FadeStartLag = 1, SpriteLag = 1;
    /// <summary>
    /// Default for BattlesceneRunOptions.IdlePreRoll, so changing it shifts the roll window of
    /// every scene that does not set its own count.
    /// </summary>
    public const int IdlePreRoll = 19;
    /// <summary>Issue a DialogBox at X+3 to see it open at X+4: the op cable
    /// is the 3, the framebuffer the last 1.</summary>
    public const int DialogueOpen = 3, DialogueClose = 2;
    public const int AllyLoadBefore = 2, AllyLoadAfter = 1;
    public const int EnemyLoadBefore = 5, EnemyLoadAfter = 1;
    public const int FlashLag = 1;
    public const int DodgeFrames = 15, ShakeFrames = 12;
    public const int DissolveStep = 2;
    public const int MiniWindowClose = 0;
    public const int EndAnimation = 2;
    public const int FlashOn = 4, FlashOff = 3;
    public const int PaletteLag = 2, RetintLag = 0, TintLag = 2;
    /// <summary>FREE's <c>Height</c> write takes a refresh to land.</summary>
    public const int WindowRefresh = 2;
    /// <summary>The Tartarus intro wait's grain and MAIN 18's opening.</summary>
    public const int ReactionWindow = 2;
    /// <summary>The frames a spell's tileset takes to load.</summary>
    public const int SpellTilesetLoad = 11;

    /// <summary>The Invocation VRAM tileset's first tile — the build's
    /// <c>NewVRAMAddr[9]</c>, the one allocation the enabled VDP carries in
    /// both names, $780.</summary>
    public const int InvocationTilesetFirstTile = 1920;

    /// <summary>The frames an Invocation allots to loading its figure's
    /// frames.</summary>
    public const int InvocationFrameLoad = 4;

    /// <summary>An enemy's figure switch's two animation lengths: hidden
    /// before the strike, restored after — the same <c>SwitchFigure</c>
    /// arguments the Egress's priority flip runs with, 8 frames out, 0
    /// back.</summary>
    public const int SwitchFrames = 8;

    /// <summary>The backdrop switch's transition wait — BG_No1→2, the
    /// one backplane change a fight scene queues.</summary>
    public const int SwitchBackground = 32;
    /// <summary>What the 30-byte stripe write's DMA still owes the queue when
    /// the handler's wait restarts: the retention, 4, minus the 2 frames the
    /// queue's catch-up erases with the frame in flight.</summary>
    public const int SwitchDmaWait = 2;
    /// <summary>The battle-screen edge an enemy's sprite starts from in a
    /// Mystic teleport — the mirrored sprite enters from the right.</summary>
    public const int EnemyOffLeft = -144, EnemyOffRight = 240;
    /// <summary>The status counter: every 64 V-blanks it increments and every
    /// combatant re-evaluates, so a body's last flagged step lands 64 frames
    /// after its trigger.</summary>
    public const int StatusCounterPeriod = 64;
    public const int SilenceBlinkFrames = 16, StarsFrames = 8;
    /// <summary>A sleeping body's 16-frame breathing stages, the same cluster
    /// both fight scenes run.</summary>
    public const int SleepStageFrames = 16;
    /// <summary>The battle scene's status icon rides each combatant's own
    /// origin, offset (8, 24): the figure's render point under its vertical
    /// flip, one build palette (set 16) shared with every sprite shape.</summary>
    public const int EnemyStatusOriginX = 144, EnemyStatusOriginY = 176;
    /// <summary>The ally placer's rest Y and the enemy placer's — the figure
    /// cells' top edge.</summary>
    public const int AllyRestY = 192, EnemyMirroredRest = 96;

    /// <summary>An Egress's ally party figure — and the Volt Lance Rank 1's,
    /// read from B_Magi1_egress_ANM's Placer JOBs and the ASM guard's
    /// landing X.</summary>
    public const int AllyRest = 264, AllyMirroredRest = 152, AllyOffRight = 400;

    /// <summary>Where an ally party body returns to — the build's
    /// NewPos_x[2] and NewPos_X[6].</summary>
    public const int AllyOffLeft = 16, AllyInLeft = 16, AllyInRight = 400;

    /// <summary>The mirrored figure's offset frame (112, 0): the sprite's own
    /// mirror rebases its logical X above the plane's reach, so the renderer
    /// shifts it back eight tiles.</summary>
    public const int AllyMirrorShift = 112;

    /// <summary>How many V-blanks the status counter's lead runs held: three
    /// when both an ally's and an enemy's runner start pausing it, two
    /// otherwise.</summary>
    public static int StatusCounterLeadFor(bool ally, bool enemy) =>
        ally && enemy ? 3 : 2;
}
