using SF2.Core.Battle;

namespace SF2.Core.Data.Graphics;

/// <summary>Everything <see cref="BattlesceneRunner.RunAttackScene"/> works from.</summary>
public sealed class BattlesceneRunOptions
{
    /// <summary>The text-speed wait: <c>1</c> SLOW, <c>2</c> NORMAL, <c>3</c> FAST.</summary>
    public int MessageSpeed { get; init; } = 2;
    /// <summary>Skip MAIN 17's lines and close — the quake-strike reaction attack.</summary>
    public bool NoMessages { get; init; }

    /// <summary>One screen shake's offset, for whatever random U the caller draws.</summary>
    public required Func<int, int> Jitter { get; init; }

    /// <summary>The spell's VDP tileset, for whatever spell the scene casts.</summary>
    public Func<int, SpellTileset> SpellTilesets { get; init; } = null!;

    /// <summary>Everything a spell scene's pacing resolves against.</summary>
    public SpellTables SpellTables { get; init; } = null!;

    /// <summary>One Invocation's sprite — supplied by an Invocation attack.</summary>
    public Func<int, InvocationSprite> Invocations { get; init; } = null!;

    /// <summary>The Invocation tileset's per-figure load table.</summary>
    public InvocationLayout InvocationLayout { get; init; } = null!;

    /// <summary>The Invocation tileset's mirrored-frame load table.</summary>
    public InvocationLayout InvocationMirrorLayout { get; init; } = null!;

    /// <summary>The combatants' HP and MP before the attack opens — the
    /// numbers the ORDERS-started grow animation counts up from.</summary>
    public required IReadOnlyDictionary<int, (int Hp, int Mp)> Before { get; init; }

    /// <summary>The ordinaries' landed HP and MP — where each grow
    /// animation stops and holds.</summary>
    public required IReadOnlyDictionary<int, (int Hp, int Mp)> After { get; init; }

    /// <summary>Which side's runner starts the status-counter pause the other
    /// shares — <c>1</c> ally, <c>0</c> enemy, null when this attack runs no
    /// ORDERS and carries none. An Egress has an ally's ORDERS in front of
    /// the strike; Zan's has an enemy's behind it; an Invocation has both.</summary>
    public int? StatusCounterLead { get; init; }

    /// <summary>The figure pairs to play, when the caller needs to hold one
    /// for asking about — an Egress or an Invocation checks at the roll
    /// whether a struck body has to switch to another one. Null plays the
    /// default rule instead: an enemy struck by a dodgeable attack.</summary>
    public Func<int?, int?, BattlesceneGraphics>? Figures { get; init; }

    /// <summary>Whether a unit flashes — fighters every swing, battalions and
    /// foes only the hit that lands, an exhausted body not at all.</summary>
    public Func<int, StatusEffects> StatusOf { get; init; } = null!;

    /// <summary>Whether striking this enemy switches the attack's backdrop —
    /// a flag on the enemy's own record, nothing to do with its figure.
    /// Egress switches, Zan stays. Only ever asked of an enemy target.</summary>
    public Func<int, bool>? BackgroundSwitchesEnemy { get; init; }

    /// <summary>The tint follow-through — for a Mystic call that carries
    /// none.</summary>
    public bool IgnoreFigureSwitches { get; init; }

    /// <summary>The ally's status at the scene's start, surviving the attack.</summary>
    public StatusEffects AllyStatus { get; init; } = StatusEffects.None;
    /// <summary>The enemy's status at the scene's start, surviving the attack.</summary>
    public StatusEffects EnemyStatus { get; init; } = StatusEffects.None;
    /// <summary>The roll respond window's exact rounding count.</summary>
    public int IdlePreRoll { get; init; } = SceneTiming.IdlePreRoll;
}
