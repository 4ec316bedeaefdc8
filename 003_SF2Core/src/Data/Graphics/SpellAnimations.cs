/*
 * Decodes a battle animation byte and builds the matching SpellAnimation for a SpellStage. Split
 * separates the routine, variation and side bits. IsSupported lets a caller check a byte before
 * calling Create. Create writes the variation and side into the stage, then picks the animation
 * class by routine number, returning null for routine 0.
 */
using static System.Math;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Thin dispatcher for local battle spell animations.
///
/// <para>Bits 0-4 of the animation byte select the routine, bits 5-6 the
/// graphics variation and bit 7 the other side.  Unsupported routines are
/// rejected by <see cref="Create"/>.</para>
/// </summary>
public static class SpellAnimations
{
    /// <summary>
    /// Routine numbers come from bits 0-4, so values range from 0 to 31; 26 has no constant, so
    /// IsSupported rejects it and Create throws for it.
    /// </summary>
    public const int Desoul = 3, Blast = 5, HealingFairy = 4, Detox = 6, Bolt = 7;
    public const int Buff1 = 8, Debuff1 = 9, Absorb = 10, Blaze = 1, Freeze = 2;
    public const int ArrowsAndSpears = 13, CannonProjectile = 14, ShotProjectile = 15, GunnerProjectile = 16;
    public const int CutOffAndDodge = 24, Buff2 = 25, Debuff2 = 27, Debuff3 = 28;
    public const int DemonBreath = 11, FlameBreath = 12, BubbleBreath = 22, SnowBreath = 23;
    public const int Dao = 17, Apollo = 18, Neptun = 19, Atlas = 20;
    public const int BurstRockExplosion = 30, PrismLaser = 21, PhoenixAttack = 29, OddEyeBeam = 31;

    /// <summary>
    /// For example, 0xA7 (1010 0111) gives routine 7 (Bolt), variation 1 and OtherSide true; the
    /// mask 3 keeps only bits 5-6.
    /// </summary>
    public static (int Animation, int Variation, bool OtherSide) Split(int animation) =>
        (animation & 0x1F, (animation >> 5) & 3, (animation & 0x80) != 0);

    /// <summary>
    /// Only the routine part is checked, so every variation and side combination is accepted; the
    /// supported set is exactly the set of cases Create handles.
    /// </summary>
    public static bool IsSupported(int animation) => Split(animation).Animation switch
    {
        0 => true,
        Blaze or Freeze => true,
        Blast or Bolt => true,
        Desoul or HealingFairy or Detox or Buff1 or Debuff1 or Absorb or Buff2 or Debuff2 or Debuff3 => true,
        DemonBreath or FlameBreath or BubbleBreath or SnowBreath => true,
        ArrowsAndSpears or CannonProjectile or ShotProjectile or GunnerProjectile
            or Dao or Apollo or Neptun or Atlas => true,
        PrismLaser or PhoenixAttack or OddEyeBeam or BurstRockExplosion => true,
        _ => false
    };

    public static SpellAnimation Create(int animation, SpellStage stage)
    {
        (int id, int variation, bool other) = Split(animation);
        // Stores the variation plus one in the low bits and the side in bit 7, which
        // SpellAnimation.Variation undoes with (byte & 7) - 1; for 0xA7 this gives 0x82. The stage
        // is changed even when Create then returns null or throws.
        stage.VariationByte = (variation + 1) | (other ? 0x80 : 0);
        // Buff2 reuses BuffAnimation with a flag, and the three debuff routines share
        // DebuffAnimation, which receives the routine id to tell them apart.
        return id switch
        {
            0 => null,
            Blaze => new BlazeAnimation(stage),
            Freeze => new FreezeAnimation(stage),
            Blast => new BlastAnimation(stage),
            Bolt => new BoltAnimation(stage),
            Desoul => new DesoulAnimation(stage),
            HealingFairy => new HealingFairyAnimation(stage),
            Detox => new DetoxAnimation(stage),
            Buff1 => new BuffAnimation(stage, false),
            Buff2 => new BuffAnimation(stage, true),
            Debuff1 or Debuff2 or Debuff3 => new DebuffAnimation(stage, id),
            Absorb => new AbsorbAnimation(stage),
            DemonBreath => new DemonBreathAnimation(stage),
            FlameBreath => new FlameBreathAnimation(stage),
            BubbleBreath => new BubbleBreathAnimation(stage),
            SnowBreath => new SnowBreathAnimation(stage),
            ArrowsAndSpears => new ArrowsAndSpearsAnimation(stage),
            CannonProjectile => new CannonFireAnimation(stage),
            ShotProjectile => new ShotFireAnimation(stage),
            GunnerProjectile => new GunnerBlastAnimation(stage),
            Dao => new DaoAnimation(stage),
            Apollo => new ApolloAnimation(stage),
            Neptun => new NeptunAnimation(stage),
            Atlas => new AtlasAnimation(stage),
            PrismLaser => new PrismLaserAnimation(stage),
            OddEyeBeam => new OddEyeBeamAnimation(stage),
            PhoenixAttack => new PhoenixAttackAnimation(stage),
            BurstRockExplosion => new BurstRockAnimation(stage),
            _ => throw new NotSupportedException($"Spell animation {id} variation {variation + 1} is not played.")
        };
    }
}
