using System.Collections.Immutable;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// Enabled and Supported are separate flags, so an entry can be listed in either state
/// independently; Note may be null.
/// </summary>
public sealed record MenuEntry(ActionKind Kind, bool Enabled, bool Supported, string? Note);

/// <summary>What a monster does this turn.</summary>
public interface IAiTurnPolicy
{
    /// <summary>
    /// Defaults to false, so a policy that does not override it reports that it does not run for
    /// incapacitated actors.
    /// </summary>
    bool RunsWhenIncapacitated => false;

    TurnAction Decide(BattleState state, int actor, BattleSessionData data, ClassPriorityPolicy classPriority);

    /// <summary>
    /// The default body does nothing, so a policy needs to implement only Decide.
    /// </summary>
    void DecideForIncapacitated(BattleState state, int actor, BattleSessionData data, ClassPriorityPolicy classPriority)
    {
    }
}

/// <summary>Options for a battle session.</summary>
/// <remarks>
/// <para><paramref name="ControlOpponent"/> makes the enemy half requestable instead of automatic.</para>
/// <para><paramref name="EgressMap"/> is the map egress returns to.</para>
/// </remarks>
public sealed record BattleSessionOptions(
    EnemyPolicy Enemies = EnemyPolicy.RefuseUntilAiPorted,
    IAiTurnPolicy? Ai = null,
    ILevelUp? LevelUp = null,
    bool AutoBattle = false,
    bool ControlOpponent = false,
    IReadOnlyList<string>? EnemyNames = null,
    bool PlayBattleStartCutscene = false,
    int? EgressMap = null,
    ClassPriorityPolicy ClassPriority = ClassPriorityPolicy.Refuse);

/// <summary>
/// Adapts Rules.LevelUp.Apply to ILevelUp, using the BattleData given at construction for every
/// call.
/// </summary>
public sealed class RomLevelUp(BattleData data) : ILevelUp
{
    public void LevelUp(BattleState state, int combatant) => Rules.LevelUp.Apply(state, combatant, data);
}

/// <summary>The cells a combatant moves along.</summary>
public sealed record MovePath(int Actor, IReadOnlyList<GridPoint> Cells);

/// <summary>The public face of a battle: the player's and the AI's turns, run by the battle machine.</summary>
/// <remarks>
/// Every call that plays part of the battle first moves the machine onto a copy of the state, so a
/// <see cref="State"/> read before the call stays as it was. The menus, targets and ranges are
/// worked out on a fork of the machine, so asking never touches the grids of the pending turn.
/// </remarks>
public sealed class BattleSession
{
    /// <summary>index = <c>ITEM_NOTHING</c>: an empty item slot.</summary>
    const int NoItem = 127;

    /// <summary>The item index bits of an item word.</summary>
    const int ItemEntryMask = 127;

    /// <summary>index = <c>SPELL_NOTHING</c>: an empty spell slot.</summary>
    const int NoSpell = 63;

    /// <summary>The land effect window shows each land effect setting step as 15%.</summary>
    const int LandEffectPercentStep = 15;

    readonly BattleMachine _machine;

    /// <summary>A battle that has not started yet; <see cref="Start"/> begins it.</summary>
    public BattleSession(BattleState state, BattleSessionData data, BattleSessionOptions options)
    {
        _machine = new BattleMachine(state, data, options);
    }

    /// <summary>
    /// A battle whose turn order is already in the state (a suspended battle), run on to the first
    /// decision; the events it emitted are in <see cref="Log"/>.
    /// </summary>
    public static BattleSession Resume(BattleState state, BattleSessionData data, BattleSessionOptions options)
    {
        var session = new BattleSession(state, data, options);
        session.Play(session._machine.Resume);
        return session;
    }

    /// <summary>What the battle waits for.</summary>
    public BattlePhase Phase => _machine.Phase;

    /// <summary>The battle's state as the last call left it.</summary>
    public BattleState State => _machine.State;

    /// <summary>The round being played.</summary>
    public int Round => _machine.Round;

    /// <summary>The combatant whose decision is pending, or -1.</summary>
    public int CurrentActor => _machine.CurrentActor;

    /// <summary>How the battle ended, or null while it goes on.</summary>
    public BattleOutcome? Result => _machine.Outcome;

    /// <summary>The exit of a finished battle, or null while it goes on.</summary>
    public BattleExit? Exit => _machine.Exit;

    /// <summary>Every event the battle emitted, in order.</summary>
    public IReadOnlyList<BattleEvent> Log => _machine.Events;

    /// <summary>The walks of the last call, in the order the combatants moved.</summary>
    public IReadOnlyList<MovePath> LastMovePaths { get; private set; } = Array.Empty<MovePath>();

    /// <summary>Begins the battle (its opening cutscene, first round and first turns) and returns its events.</summary>
    public IReadOnlyList<BattleEvent> Start() => Play(_machine.Begin);

    /// <summary>Plays the player's decision for the current actor and runs on to the next decision.</summary>
    public IReadOnlyList<BattleEvent> Perform(TurnAction action) => Play(() => _machine.PlayerTurn(action));

    /// <summary>Plays the pending AI turn and runs on to the next decision.</summary>
    public IReadOnlyList<BattleEvent> StepAi() => Play(_machine.AiTurn);

    /// <summary>Equips an item of the kind (or the Nothing row when <paramref name="slot"/> is null) for the current actor.</summary>
    public IReadOnlyList<BattleEvent> Equip(EquipKind kind, int? slot) => Play(() => _machine.PlayerEquip(kind, slot));

    /// <summary>Discards the current actor's item in <paramref name="slot"/>.</summary>
    public IReadOnlyList<BattleEvent> Drop(int slot) => Play(() => _machine.PlayerDrop(slot));

    /// <summary>The squares the current actor may end its move on.</summary>
    public IReadOnlyList<GridPoint> LegalDestinations() => _machine.Destinations;

    /// <summary>The squares of the current actor's movement range.</summary>
    public IReadOnlyList<GridPoint> WalkableCells() => _machine.Walkable;

    /// <summary>The current actor's walk from its square to <paramref name="to"/>.</summary>
    public IReadOnlyList<GridPoint> WalkPath(GridPoint to)
    {
        Combatant c = _machine.Find(RequireActor());
        return _machine.WalkPath(new GridPoint(c.X, c.Y), to);
    }

    /// <summary>
    /// The battle menu for the current actor standing on <paramref name="destination"/>: Attack when
    /// an opponent is in range, Magic when a spell is known, Item when an item is held, and Stay.
    /// </summary>
    public IReadOnlyList<MenuEntry> ActionMenu(GridPoint destination)
    {
        int actor = RequireActor();
        if (!_machine.Destinations.AsSpan().Contains(destination))
            throw new ArgumentException(
                $"{destination} is not a legal destination for combatant {actor}", nameof(destination));
        Combatant c = _machine.Find(actor);
        bool attack = AttackTargets(destination).Count > 0;
        bool magic = c.Spells.Any(s => s.Spell != NoSpell);
        bool item = c.Items.Any(i => i.Item != NoItem);
        // The item menu reads the class (IsItemUsableByCombatant, EquippableItems).
        bool items = c.Class is not null;
        return new[]
        {
            new MenuEntry(ActionKind.Attack, attack, true, attack ? null : "No opponent there."),
            new MenuEntry(ActionKind.Magic, magic, true, magic ? null : "No spell is known."),
            new MenuEntry(ActionKind.Item, item, items,
                !item ? "No item is held." : items ? null : "Only allies use items from the menu."),
            new MenuEntry(ActionKind.Stay, true, true, null),
        };
    }

    /// <summary>The combatants the current actor can attack from <paramref name="destination"/>.</summary>
    public IReadOnlyList<int> AttackTargets(GridPoint destination)
    {
        int actor = RequireActor();
        BattleMachine probe = ProbeAt(destination);
        BattlefieldRanges.BuildAttackRangeGrid(probe.State, probe.Data.Battle, actor);
        return TargetsOf(probe);
    }

    /// <summary>The squares of the current actor's attack range from <paramref name="destination"/>.</summary>
    public IReadOnlyList<GridPoint> AttackRangeCells(GridPoint destination)
        => AttackRangeCellsOf(ProbeAt(destination).State, RequireActor());

    /// <summary>The squares of <paramref name="actor"/>'s attack range in <paramref name="state"/>.</summary>
    public IReadOnlyList<GridPoint> AttackRangeCellsOf(BattleState state, int actor)
        => RangeCells(state, probe => BattlefieldRanges.BuildAttackRangeGrid(probe.State, probe.Data.Battle, actor));

    /// <summary>The squares <paramref name="actor"/> can move over from <paramref name="from"/> in <paramref name="state"/>.</summary>
    public IReadOnlyList<GridPoint> MovementRangeCells(BattleState state, int actor, GridPoint from)
        => RangeCells(state, probe =>
        {
            Combatant c = probe.Find(actor);
            c.X = from.X;
            c.Y = from.Y;
            BattlefieldMovement.BuildMovementRangeGrid(probe.State, actor, probe.Data.LandEffects);
        });

    /// <summary>The current actor's Magic menu: every known spell at its known level.</summary>
    public IReadOnlyList<SpellOption> SpellMenu()
    {
        Combatant c = _machine.Find(RequireActor());
        var options = new List<SpellOption>();
        for (int slot = 0; slot < c.Spells.Length; slot++)
        {
            SpellSlot s = c.Spells[slot];
            if (s.Spell == NoSpell)
                continue;
            int entry = BattleMachine.SpellEntryOf(c, slot);
            options.Add(new SpellOption(slot, s.Spell, s.Level, SpellName(s.Spell),
                SpellOf(entry).MpCost, _machine.CanPay(c, entry)));
        }

        return options;
    }

    /// <summary>The MP the current actor's spell in <paramref name="slot"/> costs at <paramref name="level"/> (its known level when null).</summary>
    public int SpellMpCost(int slot, int? level) => SpellOf(SpellEntryOf(slot, level)).MpCost;

    /// <summary>The radius of the current actor's spell in <paramref name="slot"/> at <paramref name="level"/>.</summary>
    public int SpellRadius(int slot, int? level) => SpellOf(SpellEntryOf(slot, level)).Radius;

    /// <summary>The radius of a spell at a level.</summary>
    public int SpellRadiusOf(SpellSlot spell) => SpellOf(Targeting.EntryByte(spell)).Radius;

    /// <summary>The combatants the current actor's spell can be aimed at from <paramref name="destination"/>.</summary>
    public IReadOnlyList<int> SpellTargets(GridPoint destination, int slot, int? level = null)
    {
        int entry = SpellEntryOf(slot, level);
        BattleMachine probe = ProbeAt(destination);
        probe.BuildSpellRange(RequireActor(), entry);
        return TargetsOf(probe);
    }

    /// <summary>The squares of the current actor's spell range from <paramref name="destination"/>.</summary>
    public IReadOnlyList<GridPoint> SpellRangeCells(GridPoint destination, int slot, int? level)
    {
        int entry = SpellEntryOf(slot, level);
        return RangeCells(ProbeAt(destination).State, probe => probe.BuildSpellRange(RequireActor(), entry));
    }

    /// <summary>The squares of <paramref name="actor"/>'s range for a spell in <paramref name="state"/>.</summary>
    public IReadOnlyList<GridPoint> SpellRangeCellsOf(BattleState state, int actor, SpellSlot spell)
        => RangeCells(state, probe => probe.BuildSpellRange(actor, Targeting.EntryByte(spell)));

    /// <summary>Everyone the spell reaches when aimed at <paramref name="target"/> from <paramref name="destination"/>.</summary>
    public IReadOnlyList<int> SpellAffected(GridPoint destination, int slot, int target, int? level)
    {
        int entry = SpellEntryOf(slot, level);
        return ProbeAt(destination).AffectedBySpell(target, entry);
    }

    /// <summary>The current actor's item menu.</summary>
    public IReadOnlyList<ItemOption> ItemMenu() => ItemsOf(RequireActor());

    /// <summary>The items a combatant holds, as item-menu rows.</summary>
    public IReadOnlyList<ItemOption> ItemsOf(int combatant)
    {
        Combatant c = _machine.Find(combatant);
        var options = new List<ItemOption>();
        for (int slot = 0; slot < c.Items.Length; slot++)
        {
            ItemSlot held = c.Items[slot];
            if (held.Item == NoItem)
                continue;
            ItemDefinition item = _machine.Data.Items[held.Item];
            ItemSpell? spell = item.UseSpell.IsNothing
                ? null
                : new ItemSpell(item.UseSpell.Index, item.UseSpell.Level, SpellName(item.UseSpell.Index));
            options.Add(new ItemOption(slot, held.Item, ItemName(held.Item), held.Equipped, held.Broken,
                _machine.IsItemUsableByCombatant(c, ItemEntry.Word(held)), spell,
                CursedEquipment: held.Equipped && item.IsCursed,
                // ItemMenuActions.Drop refuses an unsellable item.
                CanDiscard: (item.Type & ItemTypeFlags.Unsellable) == 0));
        }

        return options;
    }

    /// <summary>The combatants the current actor's item can be used on from <paramref name="destination"/>.</summary>
    public IReadOnlyList<int> ItemTargets(GridPoint destination, int slot)
    {
        int word = ItemWordOf(slot);
        BattleMachine probe = ProbeAt(destination);
        probe.BuildItemRange(RequireActor(), word);
        return TargetsOf(probe);
    }

    /// <summary>The squares of the current actor's item range from <paramref name="destination"/>.</summary>
    public IReadOnlyList<GridPoint> ItemRangeCells(GridPoint destination, int slot)
    {
        int word = ItemWordOf(slot);
        return RangeCells(ProbeAt(destination).State, probe => probe.BuildItemRange(RequireActor(), word));
    }

    /// <summary>The squares of <paramref name="actor"/>'s range for <paramref name="item"/> in <paramref name="state"/>.</summary>
    public IReadOnlyList<GridPoint> ItemRangeCellsOf(BattleState state, int actor, int item)
        => RangeCells(state, probe => probe.BuildItemRange(actor, item));

    /// <summary>The radius of the current actor's item in <paramref name="slot"/>.</summary>
    public int ItemRadius(int slot) => ItemRadiusOf(ItemWordOf(slot));

    /// <summary>The radius of an item's use spell; 0 for an item with none.</summary>
    public int ItemRadiusOf(int item)
    {
        SpellEntry use = _machine.Data.Items[item & ItemEntryMask].UseSpell;
        return use.IsNothing ? 0 : SpellOf(use.Raw).Radius;
    }

    /// <summary>Everyone the item reaches when used on <paramref name="target"/> from <paramref name="destination"/>.</summary>
    public IReadOnlyList<int> ItemAffected(GridPoint destination, int slot, int target)
    {
        int word = ItemWordOf(slot);
        return ProbeAt(destination).AffectedByItem(target, word);
    }

    /// <summary>The combatants next to <paramref name="destination"/> the current actor can give an item to.</summary>
    public IReadOnlyList<int> GiveTargets(GridPoint destination)
    {
        BattleMachine probe = ProbeAt(destination);
        return ItemMenuActions.GiveTargets(probe.State, probe.Data.Battle, RequireActor());
    }

    /// <summary>The squares of the give range around <paramref name="destination"/>.</summary>
    public IReadOnlyList<GridPoint> GiveRangeCells(GridPoint destination)
        => RangeCells(ProbeAt(destination).State,
            probe => ItemMenuActions.GiveTargets(probe.State, probe.Data.Battle, RequireActor()));

    /// <summary>
    /// The current actor's equip list of a kind: the items it can equip, then the Nothing row while
    /// the window has a row free (<see cref="ItemMenuActions.HasNothingEntry"/>).
    /// </summary>
    public IReadOnlyList<EquipOption> EquipMenu(EquipKind kind)
    {
        int actor = RequireActor();
        Combatant c = _machine.Find(actor);
        IReadOnlyList<EquipEntry> entries = ItemMenuActions.EquippableItems(_machine.State, _machine.Data.Items, actor, kind);
        // With nothing of the kind to equip, Equip refuses the menu outright.
        if (entries.Count == 0)
            return Array.Empty<EquipOption>();
        var options = entries
            .Select(e => new EquipOption(e.Slot, e.Item, ItemName(e.Item), c.Items[e.Slot].Equipped, c.Items[e.Slot].Broken))
            .ToList();
        if (ItemMenuActions.HasNothingEntry(entries.Count))
            options.Add(new EquipOption(null, null, ItemName(NoItem),
                ItemMenuActions.EquippedSlot(c, _machine.Data.Items, kind) < 0, false));
        return options;
    }

    /// <summary>The land effect of <paramref name="cell"/> for the current actor, in percent.</summary>
    public int LandEffectPercent(GridPoint cell) => LandEffectPercent(RequireActor(), cell);

    /// <summary>The land effect of <paramref name="cell"/> for <paramref name="actor"/>'s move type, in percent.</summary>
    public int LandEffectPercent(int actor, GridPoint cell)
    {
        Combatant c = _machine.Find(actor);
        // The terrain is read under the combatant's square, so a stand-in stands on the cell.
        var standIn = new Combatant { Index = c.Index, MoveType = c.MoveType, X = cell.X, Y = cell.Y };
        return PhysicalAttack.LandEffectSetting(_machine.State, _machine.Data.Physical, standIn) * LandEffectPercentStep;
    }

    /// <summary>Records the facing the player gave <paramref name="actor"/>; the leader's goes to the victory exit.</summary>
    public void SteerFacing(int actor, int facing) => _machine.Facings[actor] = facing;

    /// <summary>A combatant's name: an ally's own, an enemy's from <see cref="BattleSessionOptions.EnemyNames"/>.</summary>
    public string NameOf(int combatant)
    {
        Combatant c = _machine.Find(combatant);
        if (c.Side != Side.Enemy)
            return string.IsNullOrEmpty(c.Name) ? $"combatant {combatant}" : c.Name;
        return _machine.Options.EnemyNames is { } names && c.EnemyType is int type && type >= 0 && type < names.Count
            ? names[type]
            : $"enemy {c.EnemyType}";
    }

    /// <summary>A spell's name on one line.</summary>
    public string SpellName(int spell) => OneLine(SpellNameAsStored(spell));

    /// <summary>An item's name on one line.</summary>
    public string ItemName(int item) => OneLine(ItemNameAsStored(item));

    /// <summary>A spell's name as the ROM's table stores it.</summary>
    public string SpellNameAsStored(int spell) => _machine.Data.Battle.Spells.NameOf(spell);

    /// <summary>An item's name as the ROM's table stores it, line breaks included.</summary>
    public string ItemNameAsStored(int item) => _machine.Data.Items[item & ItemEntryMask].Name;

    /// <summary>
    /// Runs one step of the battle on a copy of the state and returns the events it emitted; its
    /// walks become <see cref="LastMovePaths"/>.
    /// </summary>
    IReadOnlyList<BattleEvent> Play(Action step)
    {
        _machine.State = BattleStateCopy.Clone(_machine.State);
        int events = _machine.Events.Count;
        int paths = _machine.Paths.Count;
        LastMovePaths = Array.Empty<MovePath>();
        step();
        LastMovePaths = _machine.Paths.GetRange(paths, _machine.Paths.Count - paths);
        return _machine.Events.GetRange(events, _machine.Events.Count - events);
    }

    int RequireActor()
    {
        int actor = _machine.CurrentActor;
        if (actor < 0)
            throw new InvalidOperationException($"no combatant's decision is pending (phase {_machine.Phase})");
        return actor;
    }

    /// <summary>A fork of the machine with the current actor standing on <paramref name="destination"/>.</summary>
    BattleMachine ProbeAt(GridPoint destination)
    {
        int actor = RequireActor();
        BattleMachine probe = _machine.Fork();
        Combatant c = probe.Find(actor);
        c.X = destination.X;
        c.Y = destination.Y;
        return probe;
    }

    /// <summary>
    /// The squares a range build marks, on a machine over a copy of <paramref name="state"/>; the
    /// movable grid starts clear, so a build that marks nothing gives no squares.
    /// </summary>
    IReadOnlyList<GridPoint> RangeCells(BattleState state, Action<BattleMachine> build)
    {
        var probe = new BattleMachine(BattleStateCopy.Clone(state), _machine.Data, _machine.Options);
        Array.Fill(probe.State.Scratch.MovableGrid, BattlefieldGrid.Unset);
        build(probe);
        return probe.MovableCells();
    }

    static IReadOnlyList<int> TargetsOf(BattleMachine probe)
        => probe.State.Scratch.Targets.Select(t => (int)t).ToArray();

    int SpellEntryOf(int slot, int? level) => BattleMachine.SpellEntryOf(_machine.Find(RequireActor()), slot, level);

    SpellDefinition SpellOf(int entry) => _machine.Data.Battle.Spells.Find(new SpellEntry((byte)entry));

    int ItemWordOf(int slot)
    {
        Combatant c = _machine.Find(RequireActor());
        if (slot < 0 || slot >= c.Items.Length)
            throw new ArgumentException($"item slot {slot} is not one of the {c.Items.Length} slots of combatant {c.Index}");
        return ItemEntry.Word(c.Items[slot]);
    }

    static string OneLine(string name) => name.Replace('\r', ' ').Replace('\n', ' ');
}
