using SF2.Core.Battle.Loop;

namespace SF2.Core.Sound;

/// <summary>
/// Battle sound and music effects: the battle loop's sound-command emission
/// points, resolved to <see cref="SoundCommand"/> values the client runs
/// through its sound system.
/// </summary>
public static class BattleSounds
{
    /// <summary>Units dying on the battlefield.</summary>
    public const int BattlefieldDeath = 116;

    /// <summary>The spawn chime.</summary>
    public const int Spawn = 104;

    /// <summary>The ally hit reaction sound.</summary>
    public const int Lightning = 81;

    /// <summary>The enemy hit reaction sound.</summary>
    public const int Hit = 83;

    /// <summary>The healing reaction chime.</summary>
    public const int Healing = 113;

    /// <summary>The level-up chime.</summary>
    public const int LevelUp = 102;

    /// <summary>The spell-cast SFX, played on egress.</summary>
    public const int SpellCast = 77;

    /// <summary>A second hit sound.</summary>
    public const int Hit2 = 84;

    /// <summary>Warp.</summary>
    public const int Warp = 89;

    /// <summary>A door opening.</summary>
    public const int DoorOpen = 92;

    /// <summary>A big door rumbling.</summary>
    public const int BigDoorRumble = 93;

    /// <summary>A short "Psh".</summary>
    public const int Psh = 97;

    /// <summary>A long "Pshhh".</summary>
    public const int Pshhh = 98;

    /// <summary>The validation sound.</summary>
    public const int Validation = 67;

    /// <summary>The prism laser firing.</summary>
    public const int PrismLaserFiring = 108;

    /// <summary>The prism laser loading.</summary>
    public const int PrismLaserLoading = 103;

    /// <summary>Desoul.</summary>
    public const int Desoul = 106;

    /// <summary>Desoul hovering.</summary>
    public const int DesoulHovering = 110;

    /// <summary>The blast spell.</summary>
    public const int BlastSpell = 114;

    /// <summary>Wings flapping.</summary>
    public const int WingFlap = 115;

    /// <summary>Demon breath.</summary>
    public const int DemonBreath = 117;

    /// <summary>The intro lightning.</summary>
    public const int IntroLightning = 118;

    /// <summary>The bolt spell.</summary>
    public const int BoltSpell = 119;

    /// <summary>Tinkling.</summary>
    public const int Tinkling = 120;

    /// <summary>BGM 2 — the attack theme.</summary>
    public const int MusicAttack = 2;

    /// <summary>BGM 3 — the promoted-class attack theme.</summary>
    public const int MusicPromotedAttack = 3;

    /// <summary>BGM 5 — the enemy attack theme.</summary>
    public const int MusicEnemyAttack = 5;

    /// <summary>BGM 6 — the boss attack theme.</summary>
    public const int MusicBossAttack = 6;

    /// <summary>BGM 7 — Zeon's attack theme.</summary>
    public const int MusicZeonAttack = 7;

    /// <summary>Command 253: fade out the current music.</summary>
    public const int FadeOut = 253;

    /// <summary>BGM 12 — the defeat music.</summary>
    public const int DefeatMusic = 12;

    /// <summary>The battlefield death sound when at least one unit died, else <c>null</c>.</summary>
    public static SoundCommand? Killed(int deadCount) =>
        deadCount <= 0 ? null : SoundCommand.FromWord(BattlefieldDeath);

    /// <summary>
    /// Spawn (104) lies in 65..128, so this always classifies as Sfx.
    /// </summary>
    public static SoundCommand Spawned() => SoundCommand.FromWord(Spawn);

    /// <summary>
    /// The battle-end feedback: the defeat music on defeat, the spell-cast sound on egress, nothing otherwise.
    /// </summary>
    public static SoundCommand? BattleOver(BattleOutcome outcome) => outcome switch
    {
        BattleOutcome.Defeat => SoundCommand.FromWord(DefeatMusic),
        BattleOutcome.Egress => SoundCommand.FromWord(SpellCast),
        _ => null,
    };

    /// <summary>The per-side HP-change reaction — a hit sound on hit (1), the healing sound on heal (2).</summary>
    public static SoundCommand? Reaction(int flags, bool enemySide) => flags switch
    {
        1 => SoundCommand.FromWord(enemySide ? Hit : Lightning),
        2 => SoundCommand.FromWord(Healing),
        _ => null,
    };

    /// <summary>
    /// The battle scene's opening music pick. Allies get BGM 3 from class index 12 on, else 2; enemies get
    /// BGM 6 for enemy types 87, 88, 91, 92 and 94-97, BGM 7 for type 98, and 5 for everything else.
    /// </summary>
    public static SoundCommand BattlesceneStart(bool enemy, int? classIndex, int? enemyType)
    {
        // The enemy flag alone picks the branch. Enemies ignore classIndex and allies ignore
        // enemyType. The literals 6, 5, 3 and 2 equal MusicBossAttack, MusicEnemyAttack,
        // MusicPromotedAttack and MusicAttack. A null enemyType matches no pattern and gets 5. A
        // null classIndex makes the lifted comparison false, so an ally with no class gets 2. For
        // example, an enemy of type 98 gets 7, an ally of class 12 gets 3, and an ally of class 11
        // gets 2.
        int music = enemy
            ? enemyType is (87 or 88 or 91 or 92 or 94 or 95 or 96 or 97) ? 6
                : enemyType == 98 ? BattleSounds.MusicZeonAttack
                : 5
            : classIndex >= BattleSounds.DefeatMusic ? 3 : 2;
        // Every pick lies in 2..7, inside 0..64, so the result always classifies as Music and
        // never as MusicFadeIn.
        return SoundCommand.FromWord(music);
    }

    /// <summary>The level-up chime.</summary>
    public static SoundCommand LeveledUp() => SoundCommand.FromWord(BattleSounds.LevelUp);

    /// <summary>The battle scene's closing fade-out.</summary>
    public static SoundCommand BattlesceneFadeOut() => SoundCommand.FromWord(253);
}
