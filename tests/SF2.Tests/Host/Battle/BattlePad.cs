using Godot;
using SF2.Core.Battle.Loop;
using SF2.Host.Battle;

namespace SF2.Tests.Host.Battle;

/// <summary>
/// The battle screen's answer to a command at each of the view's stages (BattleScreen.Press): while
/// steering the actor's sprite steps where the view lets it walk and Confirm answers its cell, the
/// action menu's four directions pick its rows, and the target step confirms the marked target.
/// After each command the view plays what it took until it waits again. As on the screen, the commands
/// reach the battle through the field menu wrapped around the session's view.
/// </summary>
sealed class BattlePad(SessionView watch)
{
    readonly FieldMenu view = new(watch);
    UnitSprite? _unit;
    int _row;

    /// <summary>The view the screen reads and asks.</summary>
    public IBattleView View => view;

    /// <summary>The field menu, which the screen opens over the battle.</summary>
    public FieldMenu Field => view;

    /// <summary>The battle behind the view.</summary>
    public BattleSession Session => watch.Session;

    /// <summary>The cell the actor's sprite is steered to.</summary>
    public (int X, int Y) Cell => _unit?.DestinationCell ?? view.ActorStart;

    /// <summary>Presses the commands in turn.</summary>
    public void Press(params Command[] commands)
    {
        foreach (Command command in commands)
        {
            switch (view.Stage)
            {
                case ViewStage.Steer: Steer(command); break;
                case ViewStage.Menu: Menu(command); break;
                case ViewStage.Target: Target(command); break;
            }
            // The view shows the turns it took; a new turn steers from its actor's cell.
            if (view.Busy) Watch();
        }
    }

    /// <summary>Ticks the view, its board settled, until it has shown every turn it took.</summary>
    public void Watch()
    {
        _unit = null;
        for (int frame = 0; view.Busy && frame < 10_000; frame++) view.Tick(settled: true);
    }

    void Steer(Command command)
    {
        _unit ??= new UnitSprite(view.Actor, new Sprite2D(), view.ActorStart.X, view.ActorStart.Y, 0, 0, 0);
        var (x, y) = _unit.DestinationCell;
        (int dx, int dy, int facing) = command switch
        {
            Command.Right => (1, 0, 0),
            Command.Up => (0, -1, 1),
            Command.Left => (-1, 0, 2),
            Command.Down => (0, 1, 3),
            _ => (0, 0, -1),
        };
        if (facing >= 0)
        {
            if (view.CanWalk(x + dx, y + dy)) _unit.Step(dx, dy, facing);
            else _unit.Turn(facing);
        }
        else if (command == Command.Confirm)
        {
            view.Confirm(x, y);
            _row = view.MenuStart;
        }
    }

    void Menu(Command command)
    {
        int last = view.Menu.Count - 1;
        switch (command)
        {
            case Command.Up: _row = 0; break;
            case Command.Left: _row = Math.Min(1, last); break;
            case Command.Right: _row = Math.Min(2, last); break;
            case Command.Down: _row = Math.Min(3, last); break;
            case Command.Confirm: view.ChooseMenuItem(_row); break;
            case Command.Cancel: view.Cancel(); break;
        }
    }

    void Target(Command command)
    {
        var targets = view.Highlights.Where(h => h.Kind == HighlightKind.Target).ToArray();
        if (command == Command.Confirm && targets.Length > 0) view.Confirm(targets[0].X, targets[0].Y);
        else if (command == Command.Cancel) view.Cancel();
    }
}
