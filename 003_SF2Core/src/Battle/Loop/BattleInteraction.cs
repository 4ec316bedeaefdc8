/*
 * Runs the player-facing side of one battle screen as a step machine over a BattleSession:
 * Destination, then Action, then Spell or Item, then Target (and Trade for a full-handed Give),
 * then execution. Each input method checks the current step, asks the session for the legal
 * options, and calls Enter, which rebuilds Prompt, Menu and Highlights and raises Revision.
 * Execution goes through Run, which performs the action, turns events into log lines, buffers move
 * paths and turn presentations, then steps AI turns until a player actor is awaited or the battle
 * stops. A renderer polls Revision and empties the buffers with DrainMoves and DrainTurns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// 戦闘 1 画面ぶんの操作。状態と手順だけを持ち、描画もキー受け付けもしない。
/// 手順は <c>移動先 → 行動 → 対象 →</c> 実行で、終われば次の行動者の
/// 手順へ戻る。
///
/// 描写に出す文言は <see cref="Prompt"/> / <see cref="Menu"/> /
/// <see cref="Highlights"/> に入れて渡す。
/// 移動・攻撃などの処理は <see cref="BattleSession"/> に任せる。
/// </summary>
public sealed class BattleInteraction
{
    /// <summary>
    /// Calls Start only on a session that has not started; otherwise Run gets an empty event list.
    /// Either way Run still steps any pending AI turns and ends in Enter, so the step, prompt and
    /// highlights are set before the constructor returns.
    /// </summary>
    public BattleInteraction(BattleSession session)
    {
        _session = session;
        Run(() => session.Phase == BattlePhase.NotStarted
            ? session.Start() : []);
    }

    private readonly BattleSession _session;
    public BattleSession Session => _session;

    /// <summary>
    /// 状態が変わるたびに上がる番号。
    /// 描画役はこれで「再構築が要るか」を判定する。
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// 戦闘の経過を表す文章。
    /// </summary>
    public IReadOnlyList<string> Log => _log;

    /// <summary>
    /// Decides which input methods respond and what the public menu views expose. It holds
    /// Destination, the first enum member, until the constructor's Run calls Enter.
    /// </summary>
    private Step _step;
    /// <summary>
    /// The cell picked in the Destination step. Every later action, target, range and area query is
    /// made from here, not from the actor's current position.
    /// </summary>
    private GridPoint _destination;
    private TargetFor _targeting;
    /// <summary>
    /// Slot of the chosen spell or item. For Give it is the slot being handed over.
    /// </summary>
    private int _slot;
    /// <summary>
    /// Null means the spell was picked from the menu with no explicit level, and null is passed on
    /// to the session as is.
    /// </summary>
    private int? _level;
    /// <summary>
    /// Receiver of a Give, kept so the Trade step can still build its action after a second choice.
    /// </summary>
    private int _giveTarget;
    private readonly List<string> _log = new();
    /// <summary>
    /// Filled by Run after every session call and emptied only by DrainMoves, so paths pile up
    /// until the renderer collects them.
    /// </summary>
    private readonly List<MovePath> _moves = new();
    private readonly List<TurnPresentation> _turns = new();

    // --- 描写へ渡すための文言 ---
    public string Prompt { get; private set; } = "";
    public IReadOnlyList<CellHighlight> Highlights { get; private set; } = [];
    public IReadOnlyList<string> Menu { get; private set; } = [];

    public BattleState State => _session.State;

    /// <summary>
    /// Only the four menu steps map to a menu mode; Destination, Target and Over give None.
    /// </summary>
    public MenuMode MenuMode => _step switch
    {
        Step.Action => MenuMode.Action,
        Step.Spell => MenuMode.Spell,
        Step.Item => MenuMode.Item,
        Step.Trade => MenuMode.Trade,
        _ => MenuMode.None,
    };

    /// <summary>
    /// Each option list is exposed only in its own step, so a list from an earlier step never shows
    /// through.
    /// </summary>
    public IReadOnlyList<SpellOption> SpellOptions => _step == Step.Spell
        ? _spells : Array.Empty<SpellOption>();

    public IReadOnlyList<ItemOption> ItemOptions => _step == Step.Item
        ? _items : Array.Empty<ItemOption>();

    public IReadOnlyList<ItemOption> TradeOptions => _step == Step.Trade
        ? _tradeItems : Array.Empty<ItemOption>();

    private IReadOnlyList<SpellOption> _spells = Array.Empty<SpellOption>();
    private IReadOnlyList<ItemOption> _items = Array.Empty<ItemOption>();
    private IReadOnlyList<int> _targets = Array.Empty<int>();
    /// <summary>
    /// Refilled from WalkableCells on every entry to Destination. CanWalk reads only this set.
    /// </summary>
    private System.Collections.Generic.HashSet<GridPoint> _walkable = new();
    private IReadOnlyList<ItemOption> _tradeItems = Array.Empty<ItemOption>();

    public IReadOnlyList<ActionKind> MenuKinds => _step == Step.Action
        ? _entries.Select(e => e.Kind).ToArray() : Array.Empty<ActionKind>();

    /// <summary>
    /// Runs in parallel with Menu, one flag per entry. Trade entries holding cursed equipment are
    /// disabled, matching ChooseTradeItem's refusal.
    /// </summary>
    public IReadOnlyList<bool> MenuEnabled => _step switch
    {
        Step.Action => _entries.Select(e => e.Enabled).ToArray(),
        Step.Spell  => _spells.Select(s => s.Affordable).ToArray(),
        Step.Item   => _items.Select(i => i.Usable).ToArray(),
        Step.Trade  => _tradeItems.Select(i => !i.CursedEquipment).ToArray(),
        _           => Array.Empty<bool>(),
    };

    /// <summary>
    /// In the Action step, a disabled first entry puts the cursor on the last entry; with four
    /// entries that is index 3. It expects the action menu to hold at least one entry.
    /// </summary>
    public int MenuStart => _step == Step.Action && !_entries[0].Enabled
        ? _entries.Count - 1 : 0;

    private IReadOnlyList<MenuEntry> _entries = Array.Empty<MenuEntry>();

    /// <summary>
    /// Gives -1 once the battle is over, so nothing is shown as acting.
    /// </summary>
    public int Actor => _step == Step.Over ? -1 : _session.CurrentActor;
    public bool IsSteering => _step == Step.Destination;
    public bool IsTargeting => _step == Step.Target;

    /// <summary>
    /// 手板（行動・呪文・道具・交換）を開いている状態か。
    /// </summary>
    public bool IsMenuOpen => _step is Step.Action or Step.Spell or Step.Item
        or Step.Trade;

    /// <summary>移動先を選び始めたときの行動者の位置。</summary>
    public GridPoint ActorStart { get; private set; }

    /// <summary>対象を選ぶあいだ、カーソルが巻き込む範囲の半径。</summary>
    public int CursorRadius => _step == Step.Target
        ? _targeting switch
        {
            TargetFor.Magic => _session.SpellRadius(_slot, _level),
            TargetFor.Item  => _session.ItemRadius(_slot),
            _               => 0,
        }
        : 0;

    /// <summary>
    /// True only for cells in the set filled on the last entry to Destination.
    /// </summary>
    public bool CanWalk(int x, int y) => _walkable.Contains(new GridPoint(x, y));

    /// <summary>
    /// Asks the session directly and does not check the walkable set.
    /// </summary>
    public IReadOnlyList<GridPoint> PathFromStart(int x, int y) =>
        _session.WalkPath(new GridPoint(x, y));

    /// <summary>地形効果の割合。味方の手番でなければ -1。</summary>
    public int LandEffectPercent(int x, int y) =>
        _session.Phase == BattlePhase.AwaitingPlayer
            ? _session.LandEffectPercent(new GridPoint(x, y))
            : -1;

    /// <summary>その升の対象を選んだとき、呪文や道具が及ぶ相手。</summary>
    public IReadOnlyList<int> AffectedAt(int x, int y)
    {
        // Attack and Give have no area preview, and outside the Target step nothing is affected.
        if (_step != Step.Target
            || _targeting is TargetFor.Attack or TargetFor.Give)
            return Array.Empty<int>();

        var cell = new GridPoint(x, y);
        // The cell must hold one of the current targets. TargetCell places the current actor at
        // its chosen destination, so targeting oneself means picking the destination cell.
        if (!_targets.Any(t => TargetCell(t) == cell))
            return Array.Empty<int>();

        // If two targets share a cell, the first in the list wins, the same rule Confirm uses.
        var target = _targets.First(t => TargetCell(t) == cell);
        return _targeting == TargetFor.Magic
            ? _session.SpellAffected(_destination, _slot, target, _level)
            : _session.ItemAffected(_destination, _slot, target);
    }

    /// <summary>溜まった移動の経路を取り出して空にする。</summary>
    public IReadOnlyList<MovePath> DrainMoves()
    {
        // Copies before clearing, so the caller's list survives the Clear.
        var moves = _moves.ToArray();
        _moves.Clear();
        return moves;
    }

    /// <summary>溜まった手番の見せ方を取り出して空にする。</summary>
    public IReadOnlyList<TurnPresentation> DrainTurns()
    {
        var turns = _turns.ToArray();
        _turns.Clear();
        return turns;
    }

    // --- 入力 ---
    public void Confirm(int x, int y)
    {
        // Confirm acts only in the Destination and Target steps; in every other step it does
        // nothing.
        var cell = new GridPoint(x, y);
        switch (_step)
        {
            // Legality comes from the session's LegalDestinations, not from the walkable set used
            // for highlighting.
            case Step.Destination when _session.LegalDestinations().Contains(cell):
                _destination = cell;
                // The action menu is built for the destination cell, because what can be done
                // depends on where the actor will stand.
                _entries = _session.ActionMenu(cell);
                Enter(Step.Action);
                break;

            case Step.Destination:
                Say("It cannot move there.");
                break;

            // Give is not executed here: it goes to ChooseGiveTarget, which may still open Trade.
            // The fallback arm of the switch covers Attack.
            case Step.Target when _targets.Any(t => TargetCell(t) == cell):
                var target = _targets.First(t => TargetCell(t) == cell);
                if (_targeting == TargetFor.Give)
                    ChooseGiveTarget(target);
                else
                    Act(_targeting switch
                    {
                        TargetFor.Magic => new CastSpellAction(
                            _destination, _slot, target, _level),
                        TargetFor.Item  => new UseItemAction(
                            _destination, _slot, target),
                        _               => new AttackAction(_destination, target),
                    });
                break;

            case Step.Target:
                Say("There is no valid target there.");
                break;
        }
    }

    /// <summary>
    /// Steps back one level. In Destination and Over it does nothing.
    /// </summary>
    public void Cancel()
    {
        switch (_step)
        {
            case Step.Action:      Enter(Step.Destination); break;
            case Step.Spell:
            case Step.Item:
                BackToActionMenu();
                break;
            // Give returns to the Item step because it is started from the item menu.
            case Step.Target:      Enter(_targeting switch
            { TargetFor.Magic => Step.Spell, TargetFor.Item => Step.Item,
              TargetFor.Give => Step.Item, _ => Step.Action }); break;
            // Going back from Trade reuses the Give targets and targeting, which are still held
            // from BeginGive.
            case Step.Trade:       Enter(Step.Target); break;
        }
    }

    /// <summary>
    /// 行動選択の手板へ戻る。
    /// 手板が作れないときは歩く段へ戻す。
    /// </summary>
    private void BackToActionMenu()
    {
        // An ArgumentException while building the menu for the destination sends the player back
        // to choosing a cell.
        try
        {
            _entries = _session.ActionMenu(_destination);
            Enter(Step.Action);
        }
        catch (ArgumentException)
        {
            Enter(Step.Destination);
        }
    }

    /// <summary>
    /// Indexes refer to positions in the Menu list shown for the current step.
    /// </summary>
    public void ChooseMenuItem(int index)
    {
        switch (_step)
        {
            case Step.Action:
                ChooseAction(index);
                break;

            case Step.Spell:
                ChooseSpell(index);
                break;

            case Step.Item:
                ChooseItem(index);
                break;

            case Step.Trade:
                ChooseTradeItem(index);
                break;
        }
    }

    /// <summary>
    /// An out-of-range index is ignored with no message. A disabled or unsupported entry logs its
    /// note, or a generic line if it has none.
    /// </summary>
    private void ChooseAction(int index)
    {
        if (index < 0 || index >= _entries.Count)
            return;

        var entry = _entries[index];
        if (!entry.Enabled || !entry.Supported)
        {
            Say(entry.Note ?? "That cannot be done now.");
            return;
        }

        // Only Stay, Attack, Magic and Item are handled; any other kind leaves the step unchanged.
        switch (entry.Kind)
        {
            case ActionKind.Stay:
                Act(new StayAction(_destination));
                break;

            case ActionKind.Attack:
                // Targets are taken at the destination, and the Target step is entered without
                // checking the count.
                _targets = _session.AttackTargets(_destination);
                _targeting = TargetFor.Attack;
                Enter(Step.Target);
                break;

            case ActionKind.Magic:
                _spells = _session.SpellMenu();
                Enter(Step.Spell);
                break;

            case ActionKind.Item:
                _items = _session.ItemMenu();
                Enter(Step.Item);
                break;
        }
    }

    /// <summary>
    /// Affordability comes from the option itself, as built by the session's SpellMenu.
    /// </summary>
    private void ChooseSpell(int index)
    {
        if (index < 0 || index >= _spells.Count)
            return;

        var spell = _spells[index];
        if (!spell.Affordable)
        {
            Say("More MP needed.");
            return;
        }

        var targets = _session.SpellTargets(_destination, spell.Slot);
        if (targets.Count == 0)
        {
            Say("No opponent there.");
            return;
        }

        _slot = spell.Slot;
        // Clearing the level means a plain menu pick never keeps a level set by an earlier
        // ChooseSpellAtLevel.
        _level = null;
        _targets = targets;
        _targeting = TargetFor.Magic;
        Enter(Step.Target);
    }

    /// <summary>
    /// 呪文を段を指定して選ぶ。
    /// 段は 1 から習った段までで、その段の MP が足りるときだけ使える。
    /// </summary>
    public void ChooseSpellAtLevel(int index, int level)
    {
        // Public entry for picking a level; it works only while the spell menu is open.
        if (_step != Step.Spell || index < 0 || index >= _spells.Count)
            return;
        var spell = _spells[index];
        // Allowed levels run from 1 to the option's Level. With Level 3, levels 1 to 3 pass and 0
        // or 4 are refused.
        if (level < 1 || level > spell.Level)
        {
            Say("That level is not known.");
            return;
        }
        // Affordability is rechecked for the chosen level against the acting combatant's current
        // MP. Single needs exactly one combatant with that index.
        if (_session.SpellMpCost(spell.Slot, level)
            > _session.State.Combatants
                .Single(c => c.Index == _session.CurrentActor).Mp)
        {
            Say("More MP needed.");
            return;
        }
        var targets = _session.SpellTargets(_destination, spell.Slot, level);
        if (targets.Count == 0)
        {
            Say("No opponent there.");
            return;
        }
        _slot = spell.Slot;
        _level = level;
        _targets = targets;
        _targeting = TargetFor.Magic;
        Enter(Step.Target);
    }

    /// <summary>
    /// An unusable item and an item with no target give the same message.
    /// </summary>
    private void ChooseItem(int index)
    {
        if (index < 0 || index >= _items.Count)
            return;

        var item = _items[index];
        if (!item.Usable)
        {
            Say("It has no effect.");
            return;
        }

        var targets = _session.ItemTargets(_destination, item.Slot);
        if (targets.Count == 0)
        {
            Say("It has no effect.");
            return;
        }

        _slot = item.Slot;
        _targets = targets;
        _targeting = TargetFor.Item;
        Enter(Step.Target);
    }

    /// <summary>
    /// Give を選べるか。渡せる相手がいなければ知らせて偽を返す。
    /// </summary>
    public bool OpenGive()
    {
        // Only reports whether Give is possible and never changes the step.
        if (_step != Step.Item) return false;
        if (_session.GiveTargets(_destination).Count > 0) return true;
        Say("No opponent there.");
        return false;
    }

    /// <summary>
    /// The item is found by slot, not by menu index. An unknown slot is ignored silently.
    /// </summary>
    public void BeginGive(int slot)
    {
        if (_step != Step.Item) return;
        var item = _items.FirstOrDefault(i => i.Slot == slot);
        if (item is null) return;
        if (item.CursedEquipment) { Say("The equipment is cursed."); return; }
        var targets = _session.GiveTargets(_destination);
        if (targets.Count == 0)
        {
            Say("No opponent there.");
            return;
        }
        _slot = slot;
        _targets = targets;
        _targeting = TargetFor.Give;
        Enter(Step.Target);
    }

    /// <summary>Give の対象を選んだ先。持ち物がいっぱいの相手は交換の手板へ。</summary>
    private void ChooseGiveTarget(int target)
    {
        // A receiver holding 4 or more items must hand one back, so the Trade step lists their
        // items. With 3 or fewer the Give runs at once with no return slot.
        _giveTarget = target;
        var theirs = _session.ItemsOf(target);
        if (theirs.Count >= 4)
        {
            _tradeItems = theirs;
            Enter(Step.Trade);
        }
        else
        {
            Act(new GiveItemAction(_destination, _slot, target, null));
        }
    }

    /// <summary>相手の品を選んだところで、渡す品と出す品の交換。</summary>
    private void ChooseTradeItem(int index)
    {
        // The index is into the receiver's item list, and that item's slot is passed as the item
        // coming back.
        if (index < 0 || index >= _tradeItems.Count) return;
        var theirs = _tradeItems[index];
        if (theirs.CursedEquipment) { Say("The equipment is cursed."); return; }
        Act(new GiveItemAction(_destination, _slot, _giveTarget, theirs.Slot));
    }

    /// <summary>装備の手板に出す印。</summary>
    public IReadOnlyList<EquipOption> EquipOptions(
        SF2.Core.Battle.Rules.EquipKind kind) =>
        _step == Step.Item ? _session.EquipMenu(kind)
                           : Array.Empty<EquipOption>();

    /// <summary>
    /// Equip keeps the item menu open through Apply and does not end the turn.
    /// </summary>
    public void Equip(SF2.Core.Battle.Rules.EquipKind kind, int? slot)
    {
        if (_step != Step.Item) return;
        Apply(() => _session.Equip(kind, slot));
    }

    /// <summary>
    /// Cursed and non-discardable items are refused before the session is called.
    /// </summary>
    public void Drop(int slot)
    {
        if (_step != Step.Item) return;
        var item = _items.FirstOrDefault(i => i.Slot == slot);
        if (item is null) return;
        if (item.CursedEquipment) { Say("The equipment is cursed."); return; }
        if (!item.CanDiscard) { Say("It cannot be discarded."); return; }
        // A successful drop leaves the item menu and rebuilds the action menu for the same
        // destination.
        if (Apply(() => _session.Drop(slot))) BackToActionMenu();
    }

    /// <summary>
    /// 持ち物を変える操作の共通の呑み込み。
    /// 持ち物の手板は残し、持ち物の表示を最新にして描画に気づかせる。
    /// </summary>
    private bool Apply(Func<IReadOnlyList<BattleEvent>> call)
    {
        // Unlike Run, no AI turns run and the step does not change. Refreshing the item list and
        // raising Revision keeps the open menu current without calling Enter.
        try
        {
            Append(call());
            _items = _session.ItemMenu();
            Revision++;
            return true;
        }
        catch (Exception ex) when (ex is
            NotSupportedException or ArgumentException)
        {
            // Say also raises Revision, so the failure message reaches the renderer.
            Say(ex is NotSupportedException
                ? "Not supported yet: " + ex.Message
                : "Not allowed: " + ex.Message);
            return false;
        }
    }

    // --- 実行 ---
    private void Act(TurnAction action) => Run(() => _session.Perform(action), true);

    /// <summary>
    /// <paramref name="playerTurn"/> は、実行するのが味方の行動そのものかを表す。
    /// 真ならその手番の見せ方を残す。
    /// そのあと自動で動く側の手番を、味方の番か戦闘の終わりまで進める。
    /// </summary>
    private void Run(Func<IReadOnlyList<BattleEvent>> call,
                     bool playerTurn = false)
    {
        // The state and actor are read before the call so RecordTurn can compare against the state
        // before the action.
        try
        {
            var before = _session.State;
            var actor = _session.CurrentActor;
            var events = call();
            Append(events);
            // Paths are copied after each session call because LastMovePaths refers only to the
            // latest call.
            _moves.AddRange(_session.LastMovePaths);
            if (playerTurn)
                RecordTurn(actor, before, isAi: false, events);

            // AI turns run back to back here, each recorded with its own before-state.
            while (_session.Phase == BattlePhase.AwaitingAi)
            {
                before = _session.State;
                actor = _session.CurrentActor;
                var step = _session.StepAi();
                Append(step);
                _moves.AddRange(_session.LastMovePaths);
                RecordTurn(actor, before, isAi: true, step);
            }
        }
        catch (NotSupportedException nse) when (_session.Phase ==
            BattlePhase.AwaitingAi)
        {
            // Reached when an AI turn fails while the session still waits on AI; the log names
            // that AI actor. Other failures fall to the general clause below.
            _log.Add($"Not supported yet: the turn of "
                     + $"{_session.NameOf(_session.CurrentActor)}: {nse.Message}");
        }
        catch (Exception ex) when (ex is NotSupportedException
                                       or ArgumentException)
        {
            _log.Add(ex is NotSupportedException
                ? "Not supported yet: " + ex.Message
                : "Not allowed: " + ex.Message);
        }

        // This runs after success and after failure alike. Any phase other than AwaitingPlayer,
        // including an AI turn stuck by an exception, enters Over.
        Enter(_session.Phase == BattlePhase.AwaitingPlayer
            ? Step.Destination
            : Step.Over);
    }

    /// <summary>
    /// 実行の直前の状態から手番の見せ方を作る。
    /// 移動の経路が返らないまま位置が変わったときは、
    /// 始点から終点への直線の経路で代える。
    /// </summary>
    private void RecordTurn(int actor, BattleState before, bool isAi,
        IReadOnlyList<BattleEvent> events)
    {
        // この手番で歩いた経路。
        var routed = _session.LastMovePaths
            .FirstOrDefault(p => p.Actor == actor && p.Cells.Count > 1)?.Cells;
        // Start position is taken from the state before the action, and the final position is the
        // actor's last Moved event, or the start if it did not move.
        var at = At(before, actor);
        var to = events.OfType<Moved>()
            .Where(m => m.Actor == actor)
            .Select(m => (GridPoint?)m.To)
            .LastOrDefault() ?? at;
        // With no path from the session, a straight route fills the gap. From (2,3) to (4,1) it
        // gives (2,3), (3,3), (4,3), (4,2), (4,1).
        if (routed is null && at != to)
            routed = StraightRoute(at, to);
        // The before-state is cloned, never edited, and only the actor's position in the clone is
        // moved to the route's last cell.
        var end = before;
        if (routed is not null)
        {
            end = BattleStateCopy.Clone(before);
            var me = end.Combatants.Single(c => c.Index == actor);
            me.X = routed[^1].X;
            me.Y = routed[^1].Y;
        }
        // AI turns start from the before-state and carry the route; player turns start already
        // moved and carry no route. The log count marks where this turn's lines end.
        _turns.Add(new TurnPresentation(actor, isAi,
            isAi ? before : end, end,
            _session.State,
            isAi && routed is not null ? routed : [], _log.Count, events));
    }

    /// <summary>
    /// Looks the combatant up in the given state, not the live one. Single needs exactly one match.
    /// </summary>
    private static GridPoint At(BattleState state, int combatant)
    {
        var c = state.Combatants.Single(x => x.Index == combatant);
        return new GridPoint(c.X, c.Y);
    }

    /// <summary>横に進んでから縦に進む、始点と終点を含む経路。</summary>
    private static List<GridPoint> StraightRoute(GridPoint from, GridPoint to)
    {
        // The route includes both ends and walks along X before Y. Equal points give a one-cell
        // route.
        var route = new List<GridPoint> { from };
        var x = from.X;
        var y = from.Y;
        while (x != to.X)
        {
            x += Math.Sign(to.X - x);
            route.Add(new GridPoint(x, y));
        }
        while (y != to.Y)
        {
            y += Math.Sign(to.Y - y);
            route.Add(new GridPoint(x, y));
        }
        return route;
    }

    /// <summary>
    /// Lines are added without raising Revision; the caller's Enter or Apply does that.
    /// </summary>
    private void Append(IEnumerable<BattleEvent> events)
    {
        foreach (var evt in events)
        {
            var line = BattleEventText.Describe(evt,
                _session.NameOf, _session.SpellName, _session.ItemName);
            // Describe returning null means the event has no log line.
            if (line is not null)
                _log.Add(line);
        }
    }

    private void Say(string line)
    {
        // A message changes nothing but the log, so Revision is raised here to tell the renderer.
        _log.Add(line);
        Revision++;
    }

    private void Enter(Step step)
    {
        // Every step change runs through here and raises Revision exactly once at the end.
        _step = step;
        // A fresh list each time, so menu steps clear the board highlights of the step before.
        var marks = new List<CellHighlight>();
        // A negative current actor gives an empty name in the prompt.
        var name = _session.CurrentActor >= 0
            ? _session.NameOf(_session.CurrentActor)
            : "";

        switch (step)
        {
            case Step.Destination:
                Prompt = $"{name}: choose where to move.";
                // The walkable set and ActorStart are refreshed only on entering Destination.
                _walkable = new HashSet<GridPoint>(_session.WalkableCells());
                var at = At(_session.CurrentActor);
                ActorStart = at;
                marks.AddRange(_walkable.Select(p =>
                    new CellHighlight(p.X, p.Y, HighlightKind.Move)));
                Menu = [];
                break;

            case Step.Action:
                Prompt = $"{name}: choose an action.";
                // Menu text is the kind's enum name, in the same order as MenuKinds and
                // MenuEnabled.
                Menu = _entries.Select(e => e.Kind.ToString()).ToArray();
                break;

            case Step.Spell:
                Prompt = $"{name}: choose a spell.";
                Menu = _spells.Select(s =>
                    $"{s.Name} {s.Level} (MP {s.MpCost})").ToArray();
                break;

            case Step.Item:
                Prompt = $"{name}: choose an item.";
                Menu = _items.Select(i => i.Name).ToArray();
                break;

            case Step.Trade:
                Prompt = $"{name}: choose an item to take from "
                         + $"{_session.NameOf(_giveTarget)}.";
                Menu = _tradeItems.Select(i => i.Name).ToArray();
                break;

            case Step.Target:
                Prompt = $"{name}: choose a target.";
                var range = _targeting switch
                {
                    TargetFor.Magic => _session.SpellRangeCells(
                        _destination, _slot, _level),
                    TargetFor.Item  => _session.ItemRangeCells(
                        _destination, _slot),
                    TargetFor.Give  => _session.GiveRangeCells(_destination),
                    _               => _session.AttackRangeCells(_destination),
                };
                marks.AddRange(range.Select(p =>
                    new CellHighlight(p.X, p.Y, HighlightKind.Range)));
                // Target marks use TargetCell, so the actor's own mark sits on its chosen
                // destination, drawn after the range marks.
                marks.AddRange(_targets.Select(t => TargetCell(t)).Select(p =>
                    new CellHighlight(p.X, p.Y, HighlightKind.Target)));
                Menu = [];
                break;

            default:
                // Over, and any step without its own case, shows the session's result. Any result
                // other than the three named ones points to the log.
                Prompt = _session.Result switch
                {
                    BattleOutcome.Victory => "Victory!",
                    BattleOutcome.Defeat  => "Defeat...",
                    BattleOutcome.Egress  => "The force escapes from the battle.",
                    _                     => "The battle cannot go on (see the log).",
                };
                Menu = [];
                break;
        }

        Highlights = marks;
        Revision++;
    }

    /// <summary>
    /// 戦闘者のいまの位置。
    /// </summary>
    private GridPoint At(int combatant)
    {
        // Unlike the static overload, this reads the live session state.
        var c = State.Combatants.Single(x => x.Index == combatant);
        return new GridPoint(c.X, c.Y);
    }

    /// <summary>実行中の行動者の対象は、選んだ移動先に置く。</summary>
    private GridPoint TargetCell(int combatant) =>
        combatant == _session.CurrentActor
            ? _destination
            : At(combatant);

    /// <summary>
    /// Over is entered whenever the phase is not AwaitingPlayer after a run.
    /// </summary>
    private enum Step { Destination, Action, Spell, Item, Target, Trade, Over }
    /// <summary>
    /// Chooses how the Target step builds its range, its area preview and the action it executes.
    /// </summary>
    private enum TargetFor { Attack, Magic, Item, Give }
}
