/*
 * Builds the battlescene for one battle action from its events. First it splits the sound cues off
 * the event list. It then finds who opens the scene and whether the first blow is ranged. Next it
 * walks the events in order and turns each one into messages and drawing steps, keeping a running
 * HP/MP and status record for each combatant. Local helpers share that state: Say records a
 * message with its ShowMessage step, Cross changes the figure shown on each side, and Idle and
 * EndScript close the running animation. Any event the engine can't draw clears `animatable`, and
 * then only the messages come back, with no steps.
 */
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Sound;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// Turns the events of one battle action into the messages, steps and sounds of its battlescene.
/// </summary>
public static class BattlesceneScript
{
    /// <summary>
    /// Text ids for the scene's messages. Some of them are bases: a muddled line is
    /// MuddledLineStart plus a roll, and a break line is one of the four UsedItem…Broken/Destroyed
    /// ids plus the item's break type.
    /// </summary>
    private const int
        Attack = 273,
        SpellDefault = 274,
        UsedItem = 275,
        DemonBreath = 276,
        BelchedFlames = 278,
        Snowstorm = 279,
        AquaBreath = 281,
        BubbleBreath = 282,
        Summoned = 283,
        DamageAlly = 284,
        DamageEnemy = 285,
        Dodge = 286,
        CriticalHit = 287,
        HeavyAttack = 288,
        Ineffective = 289,
        WasDefeated = 290,
        IsExhausted = 291,
        CounterAttack = 292,
        SecondAttack = 293,
        CutOff = 294,
        NoEffect = 295,
        Silenced = 296,
        RecoveredHp = 298,
        RecoveredMp = 300,
        NoLongerPoisoned = 301,
        NoLongerStunned = 302,
        NoLongerCursed = 303,
        SoulStolenAlly = 304,
        SoulStolenEnemy = 305,
        DemonSmile = 310,
        MpDrained = 314,
        AbsorbedMp = 317,
        Exploded = 318,
        PrismLaser = 319,
        OddEyeBeam = 320,
        DemonLaser = 321,
        MuddledLineStart = 322,
        BoostAgility = 332,
        SlowAgility = 333,
        AttackSpell = 334,
        HasBeenSilenced = 335,
        DeepHaze = 337,
        FellAsleep = 338,
        IsPoisoned = 339,
        BoostDefense = 341,
        SlowDefense = 342,
        BecomesConfused = 346,
        IsStunned = 347,
        CursedAndStunned = 359,
        CursedAndDamaged = 360,
        StunnedAndCannotMove = 361,
        FoundGold = 393,
        ReceivedItem = 395,
        DroppedItem = 396,
        UsedItemHitAndBroken = 372,
        UsedItemHitAndDestroyed = 377,
        UsedItemMissAndBroken = 382,
        UsedItemMissAndDestroyed = 387,
        ExpEarned = 263,
        BecameLevel = 244,
        HpUp = 266,
        MpUp = 267,
        AttackUp = 268,
        DefenseUp = 269,
        AgilityUp = 270,
        LearnedSpell = 271,
        SpellLevelUp = 272,
        AttackBoosted = 150,
        DefenseBoosted = 151,
        AgilityBoosted = 152,
        MovementEnlarged = 153,
        MaxHpRaised = 154,
        MaxMpRaised = 155;

    // The spell numbers and the classes the scene keys on.
    private const int
        SpellSpoit = 15, SpellFlame = 17, SpellSnow = 18, SpellDemon = 19, SpellDao = 29,
        SpellApollo = 30, SpellNeptun = 31, SpellAtlas = 32, SpellAqua = 40, SpellKiwi = 41, SpellOddEye = 43,
        SpellDetox = 2, SpellPowder = 33, SpellBoost = 3, SpellSlow = 4, SpellAttack = 5, SpellDispel = 6,
        SpellMuddle = 7, SpellSleep = 9;

    /// <summary>
    /// Player classes that AttackAnimationType and ProjectileAnimation treat apart from the rest.
    /// </summary>
    private const int
        ClassMmnk = 20, ClassBrgn = 22, ClassRbt = 29;

    /// <summary>
    /// The animation type AttackAnimationType returns for a ClassBrgn striker that has no weapon
    /// equipped.
    /// </summary>
    private const int BrawlerBareHands = 86;

    // The weapons whose projectile the scene draws.
    private const int
        ItemWoodenArrow = 45, ItemIronArrow = 46, ItemSteelArrow = 47, ItemRobinArrow = 48, ItemAssaultShell = 49,
        ItemGreatShot = 50, ItemNazcaCannon = 51, ItemBusterShot = 52, ItemHyperCannon = 53, ItemGrandCannon = 54, ItemEvilShot = 55,
        ItemShortSpear = 72, ItemEvilLance = 84;
    /// <summary>
    /// An enemy type whose ranged blow uses the same projectile animation as a ClassBrgn striker.
    /// </summary>
    private const int EnemyDarkGunner = 65;

    /// <summary>
    /// The only player class that CastAnimationType gives an animation of its own, SpecialMnst.
    /// </summary>
    private const int ClassMnst = 28;

    /// <summary>
    /// Both enemy types map to SpecialHellHound in CastAnimationType.
    /// </summary>
    private const int EnemyCerberus = 24, EnemyHellHound = 29;

    // The classes and enemies with a cast animation of their own, and the animations they play.
    private const int
        EnemyDevilGriffin = 54,
        EnemyOddEye = 96,
        EnemyZeonGuard = 38,
        SpecialMnst = 84,
        SpecialHellHound = 118,
        SpecialDevilGriffin = 119,
        SpecialOddEye = 120;

    /// <summary>
    /// Returns null when no event sets the actor, for example when there is only curse damage or a
    /// level up. `before` is the state before the action and supplies positions, classes, statuses
    /// and the starting HP/MP. `data` supplies spell and item animations and break lines; without
    /// it the steps are dropped, and a break line throws. With `switchFigures` false, Cross
    /// switches nothing. `jitter(16)` rolls the muddled line.
    /// </summary>
    public static BattlesceneAction? Build(IReadOnlyList<BattleEvent> events, BattleState before, BattleData? data = null, bool switchFigures = true, Func<int, int>? jitter = null)
    {
        // All cues are returned unchanged as Sounds. The remaining events are read without them,
        // so lookups such as events[ei - 1] and events[ei + 1] see only game events.
        var cues = events.OfType<SoundCommandPlayed>().Select(e => e.Sound).ToArray();
        events = events.Where(e => e is not SoundCommandPlayed).ToArray();
        // The sounds that can stand in the scene's place; music changes and fades cannot.
        Queue<SoundCommand> sceneSounds = new(cues.Where(s => s.Kind is not (SoundKind.Music or SoundKind.StopMusic or SoundKind.FadeOut)));

        // The first actor and the first target. Each is set with ??=, so a later event never
        // replaces it.
        int? actor = null;
        int? target = null;
        List<BattlesceneMessage> messages = [];
        // Set by a SpellCast; a silenced ActionLost that comes before any cast throws.
        var spellbooked = false;
        // The steps the engine draws for these messages, in this order.
        List<BattlesceneStep> steps = [];
        // Cleared by every event the engine can't draw; when false, Build returns Steps as null
        // but keeps the messages.
        var animatable = true;
        // Lets EndScript add its closing steps only once.
        var ended = false;

        // What each combatant shows once these events are read, as far as is known.
        var hp = before.Combatants.ToDictionary(c => c.Index, c => (c.Hp, c.Mp));
        // The figure that last started an animation; Idle() sets it back and then clears it.
        int? pendingIdle = null;

        // For the listed status spells, each recipient's final After status is recorded before the
        // loop, so the scene already shows it from the start. statusesBefore keeps this snapshot
        // for the InitialStatus step, while statuses keeps changing as the events are read.
        var statuses = new Dictionary<int, StatusEffects>();
        foreach (var e in events.OfType<SpellEffect>().Where(e => !e.Failed && e.Spell is SpellDetox or SpellBoost or SpellSlow or SpellAttack or SpellPowder))
            statuses[e.Target] = e.After;
        var statusesBefore = new Dictionary<int, StatusEffects>(statuses);

        // Whether the first blow is struck from a distance by a striker that is not muddled.
        var first = events.OfType<Attacked>().FirstOrDefault();
        var ranged = false;
        // Only an AttackKind.First blow counts. Distance is the Manhattan distance: a striker at
        // (3,4) and a defender at (4,5) give 1 + 1 = 2, which is ranged, while orthogonally
        // adjacent squares give 1. A striker with Muddle2 is never ranged.
        if (first is not null && first.Kind == AttackKind.First)
        {
            var striker = before.Combatants.Single(c => c.Index == first.Attacker);
            var defender = before.Combatants.Single(c => c.Index == first.Target);
            ranged = Math.Abs(striker.X - defender.X) + Math.Abs(striker.Y - defender.Y) >= 2 && !striker.Status.Muddle2;
        }

        // The first acting and the first acted-upon combatant named anywhere in the events. They
        // are found before the main loop so the opening figures are set up ahead of any step.
        int? initiator = null, recipient = null;
        foreach (var e in events)
        {
            switch (e)
            {
                case ActionLost l:           initiator ??= l.Actor; break;
                case SpellCast s:            initiator ??= s.Caster; break;
                case ItemUsed u:             initiator ??= u.User; break;
                case Exploded x:             initiator ??= x.Combatant; break;
                case CurseDamage c:          initiator ??= c.Combatant; break;
                case Attacked a:             initiator ??= a.Attacker; recipient ??= a.Target; break;
                case SpellEffect i:          initiator ??= i.Caster; recipient ??= i.Target; break;
            }
        }

        // If either event occurs, a laser or explosion plays in this scene, and Cross then
        // replaces figures instead of switching them (laserPlayed).
        var burstRock = events.OfType<Exploded>().Any();
        var prismLaser = events.OfType<LaserFired>().Any();

        // A muddled initiator's scene never counts as same-side, even when its target is an ally,
        // so Cross passes no direction.
        var muddled = initiator is { } initiatorIndex && before.Combatants.Single(c => c.Index == initiatorIndex).Status.Muddle2;
        var sameSide = initiator is { } one && recipient is { } other && !muddled && IsEnemy(one) == IsEnemy(other);
        // The figures now shown on the ally and enemy sides, -1 for none. Cross compares against
        // them, and they are returned as SceneAlly and SceneEnemy.
        var lastAlly = -1;
        var lastEnemy = -1;
        // The opener starts on its own side. Its recipient starts on the other side only if it is
        // an opponent and the first blow is not ranged. An explosion clears the enemy side for an
        // ally opener; an explosion or a laser clears the ally side for an enemy opener.
        if (initiator is { } opener)
        {
            if (!IsEnemy(opener))
            {
                lastAlly = opener;
                if (recipient is { } foe && IsEnemy(foe) && !ranged) lastEnemy = foe;
                if (burstRock) lastEnemy = -1;
            }
            else
            {
                lastEnemy = opener;
                if (recipient is { } foe && !IsEnemy(foe) && !ranged) lastAlly = foe;
                if (burstRock || prismLaser) lastAlly = -1;
            }
        }

        // 1 for the first figure switch after an attack or spell effect, then 2. Cross uses it as
        // the direction only when both figures are on the same side.
        var laserScene = 1;
        var switching = switchFigures;

        // Adds the message and its ShowMessage step; the step waits unless the text is one of
        // IsUntimed's level-up lines.
        void Say(int text, int first = -1, int second = -1, int number = 0)
        {
            var message = new BattlesceneMessage(text, first, second, number);
            messages.Add(message);
            steps.Add(new ShowMessage(message, !IsUntimed(text)));
        }

        // Like Say, except the step never waits; Hit uses it for most ailment lines.
        void SayNoWait(int text, int first = -1, int second = -1, int number = 0)
        {
            var message = new BattlesceneMessage(text, first, second, number);
            messages.Add(message);
            steps.Add(new ShowMessage(message, false));
        }

        // Reads the combatant as it was before the action; Single throws if the index is missing
        // or repeated.
        Combatant CombatantOf(int combatant) => before.Combatants.Single(c => c.Index == combatant);
        // The status of a combatant, which a foregoing event may already have set. `written` is a
        // status to record before reading.
        StatusEffects StatusOf(int combatant, StatusEffects? written = null)
        {
            // A written status replaces the known one for all later reads. Without one, the value
            // falls back to the status before the action.
            if (written is not null) statuses[combatant] = written;
            return statuses.TryGetValue(combatant, out var known) ? known : CombatantOf(combatant).Status;
        }

        // The reaction sound, where it is the next one standing in the scene's place.
        SoundCommand? ReactionSound(int flags, bool enemySide) =>
            sceneSounds.Count > 0 && BattleSounds.Reaction(flags, enemySide) is { } reaction && sceneSounds.Peek() == reaction
                ? sceneSounds.Dequeue()
                : null;
        // And the level up fanfare, where it is the next one.
        SoundCommand? LevelledUp() =>
            sceneSounds.Count > 0 && sceneSounds.Peek() == BattleSounds.LeveledUp()
                ? sceneSounds.Dequeue()
                : null;

        // Puts the animating figure back to idle, unless it has been defeated.
        void Idle()
        {
            // No idle step is added for a figure whose tracked HP is 0, but the pending figure is
            // forgotten either way.
            if (pendingIdle is { } idle && hp[idle].Item1 > 0) steps.Add(new MakeIdle(idle));
            pendingIdle = null;
        }

        // Ends the animation once and brings the actor's scene back.
        void EndScript()
        {
            // Later calls do nothing, so an ExpGained after a second blow, or the final call after
            // the loop, adds no second end.
            if (ended) return;
            Idle();
            steps.Add(new EndAnimation(MakeActorIdle: false));
            // The actor's figure is brought back with direction 3, which matters only in a
            // same-side scene.
            if (actor is { } who) Cross(who, 3);
            ended = true;
        }

        // Brings a combatant's figure over on its side of the scene, if it is not already shown.
        void Cross(int who, int direction)
        {
            // With switching off, the sides stay as they were set before the loop.
            if (!switching) return;
            // A combatant whose tracked HP is 0 is never switched in, for example one that
            // exploded or was defeated earlier in the scene.
            if (hp[who].Item1 == 0) return;
            // A direction is passed only when both figures are on one side; otherwise it is 0.
            var toward = sameSide ? direction : 0;
            var laserPlayed = burstRock || prismLaser;
            if (!IsEnemy(who))
            {
                // A figure already shown isn't switched again. In a ranged scene, or when a laser
                // or explosion played while an enemy is shown, the ally shows alone and the enemy
                // side is forgotten. Otherwise the ally is switched in after a wait.
                if (lastAlly == who) return;
                lastAlly = who;
                if (ranged || (lastEnemy != -1 && laserPlayed))
                {
                    steps.Add(new SwitchToAlone(Enemy: false, who));
                    lastEnemy = -1;
                }
                else
                {
                    steps.Add(new Wait(SpellApollo));
                    steps.Add(new SwitchFigure(Enemy: false, who, toward));
                }
            }
            else
            {
                // Mirrors the ally branch for the enemy side, clearing the ally side when the
                // enemy shows alone.
                if (lastEnemy == who) return;
                lastEnemy = who;
                if (ranged || (lastAlly != -1 && laserPlayed))
                {
                    steps.Add(new SwitchToAlone(Enemy: true, who));
                    lastAlly = -1;
                }
                else
                {
                    steps.Add(new Wait(SpellApollo));
                    steps.Add(new SwitchFigure(Enemy: true, who, toward));
                }
            }
        }

        // ei lives outside the loop because the ExpGained case advances it to consume the
        // LeveledUp that follows.
        var ei = 0;
        for (; ei < events.Count; ei++)
        {
            var e = events[ei];
            // Curse damage, a lost action, and an item that broke or was destroyed can't be drawn,
            // so these scenes carry messages only.
            if (e is CurseDamage or ActionLost or ItemLost { Loss: not ItemLoss.Kept })
                animatable = false;
            // A level up with no experience line before it comes alone.
            if (e is LeveledUp && (ei == 0 || events[ei - 1] is not ExpGained))
                animatable = false;

            switch (e)
            {
                case ActionLost l:
                    switch (l.Reason)
                    {
                        case InactionReason.Cursed:    actor ??= l.Actor; Say(CursedAndStunned, l.Actor);        break;
                        case InactionReason.Stunned:   actor ??= l.Actor; Say(StunnedAndCannotMove, l.Actor);    break;
                        // The muddled text is MuddledLineStart plus 0 to 9, taken from
                        // MuddledLine.
                        case InactionReason.Muddled:   actor ??= l.Actor; Say(MuddledLineStart + MuddledLine(jitter), l.Actor); break;
                        case InactionReason.Silenced:
                            actor ??= l.Actor;
                            // A silenced action must come after a SpellCast in the same event
                            // list; otherwise building throws.
                            if (!spellbooked) throw new NotSupportedException("A silenced action with no spell announced before it.");
                            animatable = false;
                            Say(Silenced, l.Actor);
                            break;
                    }
                    break;

                case LaserFired f:
                    actor ??= f.Shooter;
                    // An enemy shooter of type EnemyZeonGuard gets the DemonLaser text; every
                    // other shooter gets PrismLaser.
                    Say(IsEnemy(f.Shooter) && CombatantOf(f.Shooter).EnemyType == EnemyZeonGuard ? DemonLaser : PrismLaser, f.Shooter);
                    steps.Add(new CloseDialogue());
                    // As in the other Animate steps here, 128 is ORed into the animation when the
                    // figure is an enemy.
                    steps.Add(new Animate(f.Shooter, 0, 21 | (IsEnemy(f.Shooter) ? 128 : 0)));
                    pendingIdle = f.Shooter;
                    break;

                case SpellCast s:
                    actor ??= s.Caster;
                    SpellMessage(s, Say);
                    spellbooked = true;
                    // The target becomes the recipient of the first SpellEffect after this cast,
                    // or stays null if there is none.
                    target ??= events.Skip(ei + 1).OfType<SpellEffect>().Select(later => (int?)later.Target).FirstOrDefault();
                    // The cost has been paid, so the MP settles at once.
                    {
                        // The cost is taken from the tracked MP and never goes below zero: 10 MP
                        // with a cost of 12 shows 0. Later windows for the caster start from this
                        // value.
                        var (casterHp, mpBefore) = hp[s.Caster];
                        var mp = Math.Max(0, mpBefore - s.MpCost);
                        steps.Add(new SetWindow(s.Caster, casterHp, mp) { Status = StatusOf(s.Caster) });
                        hp[s.Caster] = (casterHp, mp);
                    }
                    steps.Add(new CloseDialogue());
                    if (data is null) animatable = false;
                    else
                    {
                        // The spell byte holds the spell number in its low 6 bits and the level
                        // minus 1 above them: spell 17 at level 3 gives 17 | 2<<6 = 145. This
                        // entry is looked up for its animation.
                        var spell = new SpellEntry((byte)(s.Spell | (s.Level - 1) << 6));
                        steps.Add(new Animate(s.Caster, CastAnimationType(s.Caster, before), data.Spells.Find(spell).Animation | (IsEnemy(s.Caster) ? 128 : 0)));
                    }
                    // The caster stays pending until Idle() runs at the script's end or before a
                    // second blow.
                    pendingIdle = s.Caster;
                    break;

                case ItemUsed u:
                    actor ??= u.User;
                    Say(UsedItem, u.User, u.Item);
                    target ??= events.Skip(ei + 1).OfType<SpellEffect>().Select(later => (int?)later.Target).FirstOrDefault();
                    steps.Add(new CloseDialogue());
                    if (data is null) animatable = false;
                    else
                    {
                        // A ring or a weapon with a spell of its own plays that spell's animation.
                        var used = data.Items[u.Item & 127];
                        // The item is indexed with its top bit masked off. A weapon or ring
                        // without a use spell, and any other item, plays animation 0, with only
                        // the enemy bit set.
                        var animation = (used.IsWeapon || used.IsRing)
                            && !used.UseSpell.IsNothing
                                ? data.Spells.Find(used.UseSpell).Animation | (IsEnemy(u.User) ? 128 : 0)
                                : IsEnemy(u.User) ? 128 : 0;
                        steps.Add(new Animate(u.User, 2, animation));
                    }
                    pendingIdle = u.User;
                    break;

                case Exploded x:
                    actor ??= x.Combatant;
                    Say(Exploded, x.Combatant);
                    steps.Add(new CloseDialogue());
                    if (data is null) animatable = false;
                    else steps.Add(new Animate(x.Combatant, 0, 158));
                    steps.Add(new React(x.Combatant, 0, hp[x.Combatant].Item2) { Status = StatusOf(x.Combatant) });
                    // The exploding combatant's HP drops to 0 at once, while its MP is kept; from
                    // then on Idle and Cross skip its figure.
                    hp[x.Combatant] = (0, hp[x.Combatant].Item2);
                    pendingIdle = x.Combatant;
                    break;

                // A laser hit has no announcement of its own, because LaserFired already gave one;
                // it switches to the target and applies the hit.
                case Attacked a when a.Kind == AttackKind.Laser:
                {
                    actor ??= a.Attacker;
                    target ??= a.Target;
                    steps.Add(new CloseDialogue());
                    Cross(a.Target, laserScene);
                    laserScene = 2;
                    Hit(a, Say, SayNoWait, IsEnemy, steps, hp, () => animatable = false, ReactionSound, CombatantOf, StatusOf);
                    break;
                }

                case Attacked a:
                {
                    actor ??= a.Attacker;
                    target ??= a.Target;
                    // A second or counter blow first closes the running script, which also brings
                    // the actor back. It then adds another end that sets the actor idle and
                    // switches to this attacker.
                    if (a.Kind is not AttackKind.Explosion and not AttackKind.First)
                    {
                        EndScript();
                        steps.Add(new EndAnimation(MakeActorIdle: true));
                        steps.Add(new CloseDialogue());
                        Cross(a.Attacker, 2);
                    }
                    // An explosion blow has no announcement and no striker animation. Every other
                    // kind says Attack, SecondAttack or CounterAttack.
                    if (a.Kind is not AttackKind.Explosion)
                    {
                        Say(a.Kind switch
                        {
                            AttackKind.Second => SecondAttack,
                            AttackKind.Counter => CounterAttack,
                            _ => Attack,
                        }, a.Attacker);
                    }
                    if (a.Kind is not AttackKind.Explosion)
                    {
                        steps.Add(new CloseDialogue());
                        // A null type (a critical blow by ClassMmnk or ClassRbt, or a ClassBrgn
                        // striker with no data) leaves the scene undrawable.
                        var projectile = AttackAnimationType(a, before, data);
                        if (projectile is { } type)
                        {
                            steps.Add(new Animate(a.Attacker, type, ProjectileAnimation(a, before, data, ranged)));
                            steps.Add(new CloseDialogue());
                        }
                        else animatable = false;
                    }
                    Cross(a.Target, laserScene);
                    laserScene = 2;
                    // An explosion blow can be drawn only when the events also hold an Exploded
                    // event.
                    if (a.Kind is AttackKind.Explosion && !burstRock) animatable = false;
                    Hit(a, Say, SayNoWait, IsEnemy, steps, hp, () => animatable = false, ReactionSound, CombatantOf, StatusOf);
                    pendingIdle = a.Attacker;
                    break;
                }

                // Curse damage shows its lines but doesn't change the tracked HP.
                case CurseDamage c:
                    Say(CursedAndDamaged, c.Combatant, number: c.Damage);
                    if (c.Defeated) Say(IsEnemy(c.Combatant) ? WasDefeated : IsExhausted, c.Combatant);
                    break;

                case SpellEffect effect:
                {
                    // A recipient whose tracked HP is 0 isn't switched in.
                    if (hp[effect.Target].Item1 > 0)
                    {
                        steps.Add(new CloseDialogue());
                        Cross(effect.Target, laserScene);
                    }
                    laserScene = 2;
                    // involved means the recipient is the actor itself, or is the action's target
                    // and sits on the other side from the actor. This reads actor, so a cast or
                    // item use has already set it.
                    var involved = effect.Target == actor || (effect.Target == target && IsEnemy(effect.Target) != IsEnemy(actor!.Value));
                    // The scene becomes undrawable when switching is off and the recipient isn't
                    // involved, when MP is drained, when the target is defeated with no damage, or
                    // when there is any stat gain.
                    if (!((switchFigures || involved)
                        && effect.MpChange >= 0 && (!effect.TargetDefeated || effect.Damage != 0)
                        && effect.Gains.Attack <= 0 && effect.Gains.Defense <= 0 && effect.Gains.Agility <= 0 && effect.Gains.Move <= 0 && effect.Gains.MaxHp <= 0 && effect.Gains.MaxMp <= 0)) animatable = false;
                    // The status a spell leaves on its recipient, unless it was already known from the start.
                    var drawn = !effect.Failed && effect.Spell is not (SpellDetox or SpellBoost or SpellSlow or SpellAttack or SpellPowder)
                        ? StatusOf(effect.Target, effect.After)
                        : StatusOf(effect.Target);
                    // There are three kinds of window update. Damage lowers HP, to 0 on defeat: 30
                    // HP taking 45 shows 0. Slow, Dispel, Muddle and Sleep react without changing
                    // the numbers. Anything else adds the recovered HP and any MP gained, and
                    // drained MP isn't subtracted here.
                    if (!effect.Failed)
                    {
                        var (liveHp, liveMp) = hp[effect.Target];
                        if (effect.Damage > 0)
                        {
                            var after = effect.TargetDefeated ? 0 : Math.Max(0, liveHp - effect.Damage);
                            steps.Add(new React(effect.Target, after, liveMp) { Sound = ReactionSound(1, IsEnemy(effect.Target)), Status = drawn });
                            hp[effect.Target] = (after, liveMp);
                        }
                        else if (effect.Spell is SpellSlow or SpellDispel or SpellMuddle or SpellSleep)
                        {
                            steps.Add(new React(effect.Target, liveHp, liveMp) { Sound = ReactionSound(1, IsEnemy(effect.Target)), Status = drawn });
                        }
                        else
                        {
                            var newHp = liveHp + effect.HpRecovered;
                            var newMp = liveMp + Math.Max(0, effect.MpChange);
                            steps.Add(new SetWindow(effect.Target, newHp, newMp) { Sound = ReactionSound(2, IsEnemy(effect.Target)), Status = drawn });
                            hp[effect.Target] = (newHp, newMp);
                        }
                    }
                    // Messages follow the window step, so the numbers change before the lines are
                    // shown.
                    SpellEffectMessages(effect, Say, IsEnemy, CombatantOf);
                    break;
                }

                // A level up that follows its experience line is told by the ExpGained case; only
                // a separate level up is told here.
                case LeveledUp l:
                    if (ei > 0 && events[ei - 1] is not ExpGained) LevelUp(l, Say);
                    break;

                // The line is the hit or miss break base plus the item's break type. The miss base
                // is used when the item's spell effect failed.
                case ItemLost l when l.Loss is ItemLoss.Broke or ItemLoss.Destroyed:
                    if (data is null) throw new NotSupportedException("The break message of a used ring or weapon needs the item's break line (the battle's item data).");
                    Say(BreakText(l.Loss, SpellMissed(events, ei)) + (int)data.Items[l.Item & 127].BreakType, l.Item);
                    break;

                // A drop with a negative receiver shows no lines.
                case ItemDropped d when d.Receiver >= 0:
                    Say(DroppedItem, d.From, d.Item);
                    Say(ReceivedItem, d.Receiver, d.Item);
                    break;

                case ExpGained g:
                {
                    // Experience first ends the action's animation. If the same combatant's level
                    // up comes next, the windows settle, the fanfare plays when it is next in the
                    // sound queue, the level lines follow, and that event is skipped.
                    EndScript();
                    Say(ExpEarned, g.Combatant, number: g.Exp);
                    if (ei + 1 < events.Count && events[ei + 1] is LeveledUp next && next.Combatant == g.Combatant)
                    {
                        steps.Add(new SettleWindows());
                        if (LevelledUp() is { } fanfare) steps.Add(new PlaySound(fanfare));
                        LevelUp(next, Say);
                        ei++;
                    }
                    if (g.Gold > 0) Say(FoundGold, 0, number: g.Gold);
                    break;
                }
            }
        }

        // With no actor there is no scene, and the cues are not returned.
        if (actor is null) return null;

        EndScript();

        // The sounds that no step has played are played at the end.
        while (sceneSounds.Count > 0) steps.Add(new PlaySound(sceneSounds.Dequeue()));
        // Every scene's steps end with a dialogue close, after any leftover sounds.
        steps.Add(new CloseDialogue());

        // Inserted first so the scene opens already showing the statuses recorded before the loop.
        if (statusesBefore.Count > 0) steps.Insert(0, new InitialStatus(statusesBefore));

        // Messages are always returned; Steps only when nothing cleared animatable.
        return new BattlesceneAction(
            actor.Value, target,
            Ranged: ranged,
            Messages: messages,
            Steps: animatable ? steps : null,
            Sounds: cues
        )
        {
            SceneAlly = lastAlly != -1 ? lastAlly : null,
            SceneEnemy = lastEnemy != -1 ? lastEnemy : null,
        };
    }

    /// <summary>
    /// The experience and level-up lines, whose ShowMessage steps Say marks as not waiting.
    /// </summary>
    public static bool IsUntimed(int text) => text is BecameLevel or ExpEarned or HpUp or MpUp or
        AttackUp or DefenseUp or AgilityUp or LearnedSpell or SpellLevelUp;

    internal static bool IsNoWaitMessage(int text) => text is SlowAgility or HasBeenSilenced or
        FellAsleep or IsPoisoned or SlowDefense or BecomesConfused or IsStunned;

    // The animation type of a blow's striker: none for a critical hit of a monk or a robot, and the
    // bare-handed one for an unarmed brawler.
    private static int? AttackAnimationType(Attacked a, BattleState before, BattleData? data)
    {
        // Every enemy blow gets type 0.
        if (BattlefieldGrid.IsEnemy(a.Attacker)) return 0;
        var striker = before.Combatants.Single(c => c.Index == a.Attacker);
        // Without data, a ClassBrgn striker's weapon can't be checked, so its type is unknown
        // (null).
        if (striker.Class is ClassMmnk or ClassRbt) return a.Critical ? (int?)null : 0;
        if (striker.Class == ClassBrgn)
            return data is null ? null : BattlefieldRanges.EquippedWeapon(data, striker) is null ? BrawlerBareHands : 0;
        return 0;
    }

    private static int ProjectileAnimation(Attacked a, BattleState before, BattleData? data, bool ranged)
    {
        // A melee blow, or no data, gives 0.
        if (!ranged || data is null) return 0;
        var striker = before.Combatants.Single(c => c.Index == a.Attacker);
        var enemy = BattlefieldGrid.IsEnemy(a.Attacker);
        // ClassBrgn strikers and EnemyDarkGunner enemies use 16 whatever they hold. Otherwise the
        // equipped weapon picks the animation, and any item from ItemShortSpear to ItemEvilLance
        // inclusive counts. An unlisted weapon, or none, gives 0, which gets no enemy bit.
        var animation = (enemy ? striker.EnemyType : striker.Class) == (enemy ? EnemyDarkGunner : ClassBrgn)
            ? 16 : BattlefieldRanges.EquippedWeapon(data, striker) is { } shot ? shot switch
            {
                ItemWoodenArrow or ItemIronArrow or ItemSteelArrow => 13,
                ItemRobinArrow or ItemAssaultShell => ItemWoodenArrow,
                ItemNazcaCannon or ItemHyperCannon or ItemGrandCannon => 14,
                ItemGreatShot or ItemBusterShot or ItemEvilShot => SpellSpoit,
                >= ItemShortSpear and <= ItemEvilLance => 77,
                _ => 0,
            } : 0;
        return animation == 0 ? 0 : animation | (enemy ? 128 : 0);
    }

    // A caster's own cast animation, where its class or enemy type has one.
    private static int CastAnimationType(int caster, BattleState before)
    {
        // Only ClassMnst among allies, and four enemy types, have a cast animation; everyone else
        // gets 0.
        var striker = before.Combatants.Single(c => c.Index == caster);
        if (!BattlefieldGrid.IsEnemy(caster))
            return striker.Class == ClassMnst ? SpecialMnst : 0;
        return striker.EnemyType switch
        {
            EnemyCerberus or EnemyHellHound => SpecialHellHound,
            EnemyDevilGriffin => SpecialDevilGriffin,
            EnemyOddEye => SpecialOddEye,
            _ => 0,
        };
    }

    /// <summary>
    /// Picks the cast line by spell. Aqua has a line each for levels 1 and 2; other Aqua levels and
    /// all unlisted spells fall to SpellDefault. The spell goes in the second slot and the level in
    /// the number.
    /// </summary>
    private static void SpellMessage(SpellCast s, Action<int, int, int, int> say)
    {
        int text;
        switch (s.Spell)
        {
            case SpellSpoit: text = DemonSmile; break;
            case SpellFlame:
                text = BelchedFlames;
                break;
            case SpellSnow: text = Snowstorm; break;
            case SpellDemon: text = DemonBreath; break;
            case SpellDao or SpellApollo or SpellNeptun or SpellAtlas: text = Summoned; break;
            case SpellAqua when s.Level == 1: text = AquaBreath; break;
            case SpellAqua when s.Level == 2: text = BubbleBreath; break;
            case SpellKiwi: text = BelchedFlames; break;
            case SpellOddEye: text = OddEyeBeam; break;
            default: text = SpellDefault; break;
        }

        say(text, s.Caster, s.Spell, s.Level);
    }

    // The damage a window shows.
    private static int Shown(Attacked a) => a.Dealt >= 0 ? a.Dealt : a.Damage;

    /// <summary>
    /// Adds a blow's reaction steps and lines to the steps and hp map shared with Build. The
    /// inflicted status is written through `status`, so later reads of the target see it.
    /// </summary>
    private static void Hit(Attacked a, Action<int, int, int, int> say, Action<int, int, int, int> sayNoWait, Func<int, bool> enemy, List<BattlesceneStep> steps, Dictionary<int, (int, int)> hp, Action stopAnimating, Func<int, bool, SoundCommand?> reactionSound, Func<int, Combatant> who, Func<int, StatusEffects?, StatusEffects> status)
    {
        // A dodge animates the target, shows the dodge line and sets the target idle; nothing else
        // applies.
        if (a.Dodged)
        {
            steps.Add(new Animate(a.Target, 1, 0));
            say(Dodge, a.Target, -1, 0);
            steps.Add(new MakeIdle(a.Target));
            return;
        }

        if (a.CutOff) steps.Add(new AnimateSpell(a.Target, EnemyCerberus));
        // Zero damage shows only the ineffective line and leaves HP alone, but a defeat or ailment
        // line can still follow.
        if (a.Damage == 0)
        {
            say(Ineffective, a.Target, -1, 0);
        }
        else if (a.CutOff)
        {
            // A cut-off blow's React is instant and has no reaction sound.
            var before = a.TargetDefeated ? 0 : Math.Max(0, hp[a.Target].Item1 - a.Damage);
            steps.Add(new React(a.Target, before, hp[a.Target].Item2) { Instant = true, Status = status(a.Target, a.Inflicted) });
            hp[a.Target] = (before, hp[a.Target].Item2);
            say(CutOff, a.Target, -1, a.Damage);
        }
        else
        {
            var after = a.TargetDefeated ? 0 : Math.Max(0, hp[a.Target].Item1 - a.Damage);
            steps.Add(new React(a.Target, after, hp[a.Target].Item2) { Sound = reactionSound(1, enemy(a.Target)), Status = status(a.Target, a.Inflicted) });
            hp[a.Target] = (after, hp[a.Target].Item2);
            // The line depends on the attacker's side and on a critical hit. The number is Dealt
            // when that is set (not negative), otherwise Damage.
            if (enemy(a.Attacker)) say(a.Critical ? HeavyAttack : DamageEnemy, a.Target, -1, Shown(a));
            else say(a.Critical ? CriticalHit : DamageAlly, a.Target, -1, Shown(a));
        }
        // Any inflicted status leaves the scene undrawable.
        if (a.Inflicted is not null) stopAnimating();

        if (a.TargetDefeated)
        {
            // A defeated target gets the verdict rather than any ailment.
            say(enemy(a.Target) ? WasDefeated : IsExhausted, a.Target, -1, 0);
            return;
        }

        switch (a.Ailment)
        {
            case CriticalAilment.Poison: sayNoWait(IsPoisoned, a.Target, -1, 0); break;
            case CriticalAilment.Sleep: sayNoWait(FellAsleep, a.Target, -1, 0); break;
            case CriticalAilment.Stun: sayNoWait(IsStunned, a.Target, -1, 0); break;
            case CriticalAilment.Muddle: sayNoWait(BecomesConfused, a.Target, -1, 0); break;
            case CriticalAilment.Slow:
            {
                say(SlowAgility, a.Target, -1, StatGain(who(a.Target).Agility.Base));
                say(SlowDefense, a.Target, -1, StatGain(who(a.Target).Defense.Base));
                break;
            }

            case CriticalAilment.AbsorbMp:
                // No line and no dialogue close when nothing was drained.
                if (a.MpDrained == 0) break;
                steps.Add(new CloseDialogue());
                // An enemy attacker reports the target's loss; an ally attacker reports its own
                // gain.
                if (enemy(a.Attacker)) say(MpDrained, a.Target, -1, a.MpDrained);
                else say(AbsorbedMp, a.Attacker, -1, a.MpDrained);
                break;

            case CriticalAilment.Silence:
                // The silence line shows only if the target holds at least one counted spell.
                if (SpellsHeld(who(a.Target)) > 0) sayNoWait(HasBeenSilenced, a.Target, -1, 0);
                break;
        }
    }

    /// <summary>
    /// Three eighths of the base stat, rounded down: 20 gives 60 / 8 = 7.
    /// </summary>
    private static int StatGain(int baseStat) => baseStat * 3 / 8;

    // Which of the muddled lines is spoken is a dice roll.
    private static int MuddledLine(Func<int, int>? jitter)
    {
        // Without jitter the first line is used; a roll above 9 also falls back to 0.
        var roll = jitter is null ? 0 : jitter(16);
        return roll <= 9 ? roll : 0;
    }

    private static int BreakText(ItemLoss loss, bool missed) => loss switch
        {
            ItemLoss.Broke => missed ? UsedItemMissAndBroken : UsedItemHitAndBroken,
            _ => missed ? UsedItemMissAndDestroyed : UsedItemHitAndDestroyed,
        };

    // Whether the spell effect of the item use before this point failed.
    private static bool SpellMissed(IReadOnlyList<BattleEvent> events, int at)
    {
        // Walks back from the loss: the nearest SpellEffect decides. Reaching the ItemUsed or the
        // start of the list first means no miss.
        for (var i = at - 1; i >= 0; i--)
            switch (events[i])
            {
                case ItemUsed: return false;
                case SpellEffect e: return e.Failed;
            }
        return false;
    }

    /// <summary>
    /// Counts the held spells, leaving out entries whose number is 63.
    /// </summary>
    private static int SpellsHeld(Combatant c) => c.Spells.Count(s => s.Spell != 63);

    // The messages one spell effect's recipient shows.
    private static void SpellEffectMessages(SpellEffect e, Action<int, int, int, int> say, Func<int, bool> enemy, Func<int, Combatant> who)
    {
        if (e.Failed)
        {
            say(NoEffect, e.Target, -1, 0);
            return;
        }

        // A damaging effect shows only its damage line and, on a defeat, the verdict; no other
        // lines follow.
        if (e.Damage > 0)
        {
            say(enemy(e.Caster) ? e.Critical ? HeavyAttack : DamageEnemy : e.Critical ? CriticalHit : DamageAlly, e.Target, -1, e.Dealt >= 0 ? e.Dealt : e.Damage);
            if (e.TargetDefeated) say(enemy(e.Target) ? WasDefeated : IsExhausted, e.Target, -1, 0);
            return;
        }

        // A healing spell that recovered nothing still shows the recovery line with 0.
        if (e.HpRecovered > 0) say(RecoveredHp, e.Target, -1, e.HpRecovered);
        else if (Spells.IsHealingSpell(e.Spell)) say(RecoveredHp, e.Target, -1, 0); // already at full HP

        if (e.MpChange > 0) say(RecoveredMp, e.Target, -1, e.MpChange);
        // Negative MpChange is a drain: an enemy caster reports the target's loss, an ally caster
        // its own gain.
        if (e.MpChange < 0)
        {
            if (enemy(e.Caster)) say(MpDrained, e.Target, -1, -e.MpChange);
            else say(AbsorbedMp, e.Caster, -1, -e.MpChange);
        }

        // One line for each condition the effect cured.
        if (e.Before.Poison && !e.After.Poison) say(NoLongerPoisoned, e.Target, -1, 0);
        if (e.Before.Stun && !e.After.Stun) say(NoLongerStunned, e.Target, -1, 0);
        if (e.Before.Curse && !e.After.Curse) say(NoLongerCursed, e.Target, -1, 0);

        // At most one of these lines shows: soul stolen on a defeat, else the first new condition
        // among sleep, muddle and silence.
        if (e.TargetDefeated) say(enemy(e.Target) ? SoulStolenEnemy : SoulStolenAlly, e.Target, -1, 0);
        else if (e.After.Sleep > e.Before.Sleep) say(FellAsleep, e.Target, -1, 0);
        else if (e.After.Muddle > e.Before.Muddle || e.After.Muddle2 && !e.Before.Muddle2) say(DeepHaze, e.Target, -1, 0);
        else if (e.After.Silence > e.Before.Silence) say(HasBeenSilenced, e.Target, -1, 0);

        // One line for each positive gain; zero or negative gains show nothing.
        if (e.Gains.Attack > 0) say(AttackBoosted, e.Target, -1, e.Gains.Attack);
        if (e.Gains.Defense > 0) say(DefenseBoosted, e.Target, -1, e.Gains.Defense);
        if (e.Gains.Agility > 0) say(AgilityBoosted, e.Target, -1, e.Gains.Agility);
        if (e.Gains.Move > 0) say(MovementEnlarged, e.Target, -1, e.Gains.Move);
        if (e.Gains.MaxHp > 0) say(MaxHpRaised, e.Target, -1, e.Gains.MaxHp);
        if (e.Gains.MaxMp > 0) say(MaxMpRaised, e.Target, -1, e.Gains.MaxMp);

        // Boost, Slow and Attack give their amount as StatGain of the target's base stat before
        // the action, not from Gains.
        switch (e.Spell)
        {
            case SpellBoost:
                say(BoostAgility, e.Target, -1, StatGain(who(e.Target).Agility.Base));
                say(BoostDefense, e.Target, -1, StatGain(who(e.Target).Defense.Base));
                break;
            case SpellSlow:
                say(SlowAgility, e.Target, -1, StatGain(who(e.Target).Agility.Base));
                say(SlowDefense, e.Target, -1, StatGain(who(e.Target).Defense.Base));
                break;
            case SpellAttack:
                say(AttackSpell, e.Target, -1, StatGain(who(e.Target).Attack.Base));
                break;
        }
    }

    /// <summary>
    /// Stat gains of zero or less aren't shown, and the stat lines name no combatant.
    /// </summary>
    private static void LevelUp(LeveledUp l, Action<int, int, int, int> say)
    {
        say(BecameLevel, l.Combatant, -1, l.NewLevel);
        if (l.HpGain > 0) say(HpUp, -1, -1, l.HpGain);
        if (l.MpGain > 0) say(MpUp, -1, -1, l.MpGain);
        if (l.AttackGain > 0) say(AttackUp, -1, -1, l.AttackGain);
        if (l.DefenseGain > 0) say(DefenseUp, -1, -1, l.DefenseGain);
        if (l.AgilityGain > 0) say(AgilityUp, -1, -1, l.AgilityGain);
        // A new spell is announced as learnt at its first level, and as raised after that.
        if (l.SpellLearned is { } spell)
        {
            // A learnt spell names the combatant and the spell; a raised spell puts the spell
            // first and its level as the number.
            if (l.SpellLevel == 1) say(LearnedSpell, l.Combatant, spell, 0);
            else say(SpellLevelUp, spell, -1, l.SpellLevel!.Value);
        }
    }

    /// <summary>
    /// The side test that Build, Cross and the static helpers share through the `enemy` delegate.
    /// </summary>
    internal static bool IsEnemy(int combatant) => BattlefieldGrid.IsEnemy(combatant);
}
