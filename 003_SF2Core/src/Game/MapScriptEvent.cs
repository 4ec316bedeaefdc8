using SF2.Core.Script;
using SF2.Core.Sound;

namespace SF2.Core.Game;

/// <summary>A map's init script, emitted on every map entry but the return-to-field one that
/// follows a battle (that one is a death-fallback artifact); the host parses these events into
/// the field's script. Background music comes along when its init fragment is a plain music
/// change the map script never overrides; any other init music rides in on the script's own
/// entries. When the map-header leg (raw 3) drew the art in the same sequence, that redraw
/// rides along in the same bundle: the header leg supersedes the calendar's own redraw legs,
/// which then emit nothing, keeping art and script one unit. A non-null
/// <see cref="BeforeBattleOf"/> identifies a before-battle event script: the calendar calls
/// for the battle draws interleaved with the event's messages, even though the script follows
/// its head in the file — the host reorders the parsed entries at that index's battle head, so
/// the script's trigger mask sees the battle's effect (its messages, its screen wipes), which a
/// drain-time reorder or the battle-complete rewind would run too late. The draws' own commands
/// apply after the wipe: the draw tasks swap the target's tables right away and the loads drain
/// behind the messages — the stock order (the head turns down the backlight and resets pen
/// tasks only).</summary>
public sealed record MapScriptPlayed(
    IReadOnlyList<ScriptEvent> Events,
    int? BeforeBattleOf = null) : GameEvent;

/// <summary>A map's background music, when its init fragment is a plain music change
/// the map script never overrides.</summary>
public sealed record MapMusicPlayed(SoundCommand Music) : GameEvent;

/// <summary>The returning-form map init parked the entrance backlight at OFF (+1302 bit3),
/// rather than fading it in — Arrival opens such maps at the door instead of fading in.</summary>
public sealed record MapEntryFadeInSkipped() : GameEvent;

/// <summary>A script turned an entity to a facing, by entity index (+2322). When
/// <see cref="EntitySlot"/> is set, the table entry names a slot rather than an entity (+2492 bf_tf):
/// only a matching scene entity follows the turn. Entities rest at their declared facing, so a
/// game without this event shows the player and every scene entity facing their declared way
/// regardless of the map's facing byte.</summary>
public sealed record EntityFacingTurned : GameEvent
{
    /// <summary>Original SF2-TU behavior (+2322 bf_tf): turn the entity the table names
    /// unconditionally.</summary>
    public EntityFacingTurned(int Entity, int Facing)
    {
        // The constructor leaves EntitySlot null, which is the entity form; the slot form sets it
        // through its init accessor.
        this.Entity = Entity;
        this.Facing = Facing;
    }

    /// <summary>The entity index the turn applies to.</summary>
    public int Entity { get; init; }

    /// <summary>The facing the entity turns to.</summary>
    public int Facing { get; init; }

    /// <summary>The scene slot the table entry names, or null when it names an entity.</summary>
    public int? EntitySlot { get; init; }

    /// <summary>Value equality, deliberately ignoring <see cref="EntitySlot"/>: the host dedups
    /// per-frame events by equality, and two facing turns between frames (two entities turning
    /// the same way) must not collapse into one. Slot-form turns are idempotent (resolved by id,
    /// not position), so the collapse loses nothing there.</summary>
    public bool Equals(EntityFacingTurned? other) =>
        other is not null && Entity == other.Entity && Facing == other.Facing;

    /// <summary>
    /// Must hash the same fields Equals compares; if EntitySlot were included, two events that
    /// compare equal could hash differently and break hash-based dedup.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Entity, Facing);

    /// <summary>
    /// Overrides the synthesized member listing so ToString shows only Entity and Facing and leaves
    /// EntitySlot out, keeping printed output in line with what Equals compares. Returning true
    /// tells the record's ToString that members were written.
    /// </summary>
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Append("Entity = ").Append(Entity)
            .Append(", Facing = ").Append(Facing);
        return true;
    }

    /// <summary>
    /// A record with an explicit constructor gets no synthesized Deconstruct, so this one mirrors
    /// the constructor's two parameters; EntitySlot is not deconstructed.
    /// </summary>
    public void Deconstruct(out int Entity, out int Facing)
    {
        Entity = this.Entity;
        Facing = this.Facing;
    }
}

/// <summary>The live entities valid for this map and the engine role of each scene slot: the
/// cast roles plus the stock follower rows present on the map (+592 m_ml_charinh,
/// <see cref="SF2.Core.Field.EntityRoles.StockFollowerRows"/>).</summary>
public sealed record MapEntitiesDeclared(
    IReadOnlyList<SF2.Core.Script.DeclaredEntity> Rows,
    SF2.Core.Field.EntityRoles Roles) : GameEvent;
