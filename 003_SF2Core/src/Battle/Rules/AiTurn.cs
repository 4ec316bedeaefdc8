using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// aicode.asm — the AI entry (<c>StartAiControl</c>), its control routine
/// (<c>ExecuteAiControl</c>) and the command dispatcher
/// (<c>ExecuteAiCommand</c>).
///
/// What this deliberately leaves out is output, not behaviour.
/// <c>StartAiControl</c> ends in <c>StopMusic</c>, <c>ResetEnemies</c>,
/// <c>WaitForScreenDraw</c> and <c>SetupEnemyInterrupt</c>, and the control
/// routine plays a cursor track and moves the enemy band forward; none of
/// that walks the battle script or advances an AI command sequence, so none
/// of it belongs in the semantics we run here.
/// </summary>
public static class AiTurn
{
    // The command bytes and their routines' parameters
    // (aicommands.asm:330-336, :376-400).
    private const int CommandHeal1 = 0;
    private const int CommandHeal2 = 1;
    private const int CommandHeal3 = 2;
    private const int CommandAttack1 = 3;
    private const int CommandAttack2 = 4;
    private const int CommandAttack3 = 5;
    private const int CommandAttack4 = 6;
    private const int CommandSupport = 7;
    private const int CommandMoveOrder1 = 10;
    private const int CommandMove1 = 11;
    private const int CommandMove2 = 12;
    private const int CommandMove3 = 13;
    private const int CommandStay = 14;
    private const int CommandMoveOrder2 = 16;
    private const int CommandMoveOrder3 = 17;
    private const int CommandMoveOrder4 = 18;
    private const int CommandMoveOrder5 = 19;

    private const int ParamAttack1 = 0;
    private const int ParamAttack3 = 1;
    private const int ParamAttack2 = 2;
    private const int ParamAttack4 = 3;

    private const int TargetMoveToPoint = 0;
    private const int TargetFollow1 = 1;
    private const int TargetFollow2 = 2;

    private const int ModeRegular = 0;
    private const int ModeBlockNonMovable = 1;
    private const int ModeBlockAndCarve = 2;

    // aisetup.asm:18-25, :215-221, :282-286 and battles.asm:13.
    private const int CommandsetAttacker1 = 6;
    private const int CommandsetSwarm = 15;

    private const int EnemyBurstRock = 32;
    private const int EnemyZeonGuard = 38;
    private const int EnemyPrismFlower = 93;

    // EnableMovementRange's own mask (otherbattlefunctions.asm:96).
    private const int ActivationPrimaryActive = 0b1;

    private const int ActivationRegionsMask = 0b11;
    private const int RegionNone = 0b1111;

    private const int ActionStay = 3;
    private const byte EndOfString = 0xFF;

    // aicode.asm:62-98. &0x7F in every compare against a combatant index.
    private const int OrderNone = 0xFF;
    private const int OrderMoveToBit = 0b1000000;
    private const int CombatantIndexMask = 0x7F;

    // aistruct.asm:44-53.
    private const int ActionAttack = 0;
    private const int ActionCastSpell = 1;
    private const int ActionUseItem = 2;
    private const int ActionBurstRock = 4;
    private const int ActionPrismLaser = 6;

    // aicommands.asm:488, :495.
    private const int ItemEntryMaskIndex = 0b1111111;
    private const int SpellNothing = 0b111111;

    private const int MapTileSize = 384;

    /// <summary>
    /// The value a heal or support command returns when it found nothing
    /// to do.
    /// </summary>
    private const int CommandFailed = 0xFF;

    /// <summary>
    /// StartAiControl: chooses the action of an AI-controlled combatant's turn and leaves it,
    /// with its move string, in <see cref="BattleScratch.Action"/> and
    /// <see cref="BattleScratch.MoveString"/> for <see cref="ExecuteAiControl"/>.
    /// </summary>
    /// <remarks>
    /// The combatant starts out staying put. An enemy whose primary order names a defeated
    /// combatant takes its secondary order; a swarm combatant that still waits stays put; an
    /// enemy not yet activated by its regions (low two activation bits clear) takes its standby
    /// movement; the exploder and the line attacker run their own routines. Every other
    /// combatant walks its AI commandset in order, and the first command that does not fail
    /// (return <c>0xFF</c>) decides the turn; when every command fails, the last one's
    /// outcome stands.
    /// </remarks>
    /// <param name="combatant">d0; must fit a byte.</param>
    public static void StartAiControl(BattleState state, AiTurnData data, int combatant, ClassPriorityPolicy classPriority = ClassPriorityPolicy.Refuse)
    {
        RequireByte(combatant, nameof(StartAiControl));
        var c = BattlefieldGrid.CombatantAt(state, combatant);
        StayPut(state);

        bool enemy = BattlefieldGrid.IsEnemy(combatant);
        if (enemy)
            FollowSecondaryOrderIfPrimaryTargetIsDead(state, c);

        if (SwarmWaits(state, data, combatant))
            return;

        if (enemy && (c.Activation & ActivationRegionsMask) == 0)
        {
            AiMovement.DetermineAiStandbyMovement(state, data.Attack.Movement, AiMovement.TargetingAttackPosition, combatant);
            return;
        }

        switch (enemy ? c.EnemyType : null)
        {
            case EnemyBurstRock:
                AiAttack.ProcessExploder(state, data.Attack, AiMovement.TargetingAttackPosition, combatant, classPriority);
                return;
            case EnemyPrismFlower:
                AiAttack.ProcessLineAttacker(state, data.Attack, combatant);
                return;
        }

        var sets = data.Commands.Commandsets;
        if ((uint)c.AiCommandSet >= (uint)sets.Length)
            throw new NotSupportedException(
                $"StartAiControl of combatant {combatant}: AI commandset {c.AiCommandSet}, the table holds {sets.Length}");
        foreach (var command in sets[c.AiCommandSet])
        {
            if (ExecuteAiCommand(state, data, combatant, command, classPriority) != CommandFailed)
                return;
        }
    }

    /// <summary>The stay-put action with an empty move string.</summary>
    private static void StayPut(BattleState state)
    {
        state.Scratch.Action = state.Scratch.Action with { Type = ActionStay };
        state.Scratch.MoveString = [ EndOfString ];
    }

    /// <summary>
    /// Swarm enemies hold back only while at full HP and fewer enemies are down than the battle's
    /// table entry; any other set or any damage lets them act.
    /// </summary>
    private static bool SwarmWaits(BattleState state, AiTurnData data, int combatant)
    {
        // aicode.asm:228-242.
        var c = BattlefieldGrid.CombatantAt(state, combatant);
        if (c.AiCommandSet != CommandsetSwarm)
            return false;
        if (c.Hp != c.HpMax)
            return false;

        var battle = state.Battle
            ?? throw new NotSupportedException("StartAiControl of a swarm AI combatant outside a battle");
        // A battle missing from the swarm list never waits.
        var row = data.Commands.SwarmBattles.IndexOf((byte)battle);
        if (row < 0)
            return false;

        // The column is the enemy number, the low seven bits of the combatant index.
        var target = data.Commands.SwarmEnemyCounts[row][combatant & CombatantIndexMask];
        // A zero entry means this enemy never waits in this battle.
        if (target == 0)
            return false;

        // Both sides compare as signed bytes, so an entry of 0x80 or more reads negative and never
        // waits.
        return (sbyte)target > (sbyte)CountDefeatedEnemies(state, data, battle);
    }

    private static int CountDefeatedEnemies(BattleState state, AiTurnData data, int battle)
    {
        // spritelookup.asm:24-28, :597-602, :609-632.
        var sets = data.Attack.Movement.Setups;
        if ((uint)battle >= sets.Length)
            throw new NotSupportedException($"CountDefeatedEnemies: no spriteset for battle {battle}");

        var enemyCount = sets[battle].Allies.Length;
        // With fewer than two, the count-minus-one loop below would run zero or negative times.
        if (enemyCount < 2)
            throw new NotSupportedException(
                $"CountDefeatedEnemies with {enemyCount} allies in the spriteset: the ROM's dbf " +
                "counter runs 65536 times (startaicontrol.asm:236)");

        var defeated = 0;
        // Counts enemies from combatant 128 up to 128 + count - 2 whose HP is zero.
        for (var i = 0; i < enemyCount - 1; i++)
        {
            if (BattlefieldGrid.CombatantAt(state, 128 + i).Hp == 0)
                defeated++;
        }
        return defeated;
    }

    private static void FollowSecondaryOrderIfPrimaryTargetIsDead(BattleState state, Combatant c)
    {
        // aicode.asm:316-330.
        if (c.PrimaryOrder is not { } primary2 || c.SecondaryOrder is not { } secondary2)
            throw new NotSupportedException(
                $"StartAiControl of enemy {c.Index}: move orders are an enemy field");

        var primary = primary2;
        var secondary = secondary2;
        // No primary order, or a move-to-point order, has no target that can die.
        if (primary == OrderNone)
            return;
        if ((primary & OrderMoveToBit) != 0)
            return;
        if (BattlefieldGrid.CombatantAt(state, primary).Hp != 0)
            return;

        // The secondary order is promoted once and then cleared, so a second death leaves no
        // fallback.
        c.PrimaryOrder = secondary;
        c.SecondaryOrder = OrderNone;
    }

    /// <param name="combatant">d0 on entry; equals <c>InitiativeRoll / Attacker</c>.</param>
    /// <param name="command">d1.b; only the low byte is used.</param>
    /// <returns>
    /// The command routine's result: 0 normally, <c>0xFF</c> when a heal or
    /// support command found nothing to do, and the command byte itself for
    /// stay and for commands without a routine.
    /// </returns>
    public static int ExecuteAiCommand(BattleState state, AiTurnData data, int combatant, int command, ClassPriorityPolicy classPriority = ClassPriorityPolicy.Refuse)
    {
        // Indices above a byte are rejected because the routines read d0 as both a byte and a
        // word.
        RequireByte(combatant, nameof(ExecuteAiCommand));
        // Only the low byte selects the routine; 0x10E runs Stay like 14.
        command &= 0xFF;

        switch (command)
        {
            case CommandHeal1: return Heal(state, data, combatant, CommandHeal1);
            case CommandHeal2: return Heal(state, data, combatant, CommandHeal2);
            case CommandHeal3: return Heal(state, data, combatant, CommandHeal3);

            // Attack results are cut to a byte like every other command's return.
            case CommandAttack1: return AiAttack.Attack(state, data.Attack, combatant, ParamAttack1) & 0xFF;
            case CommandAttack2: return AiAttack.Attack(state, data.Attack, combatant, ParamAttack2) & 0xFF;
            // The parameter does not follow the command order: command 5 passes 1 and command 4
            // passes 2.
            case CommandAttack3: return AiAttack.Attack(state, data.Attack, combatant, ParamAttack3) & 0xFF;
            case CommandAttack4: return AiAttack.Attack(state, data.Attack, combatant, ParamAttack4) & 0xFF;

            case CommandSupport: return Support(state, data, combatant);

            case CommandMoveOrder1: return AiMovement.MoveOrder(state, data.Attack, combatant, TargetMoveToPoint, ModeRegular);

            case CommandMove1: return Move(state, data, combatant, TargetMoveToPoint, classPriority);
            case CommandMove2: return Move(state, data, combatant, TargetFollow1, classPriority);
            case CommandMove3: return Move(state, data, combatant, TargetFollow2, classPriority);

            case CommandStay:
                // MakeAttacker(Stay, no-skirmish) is bset #0/#3 (aicommands.asm:371-373).
                state.Scratch.Action = state.Scratch.Action with
                {
                    Type = ActionStay,
                };
                // A bare terminator makes ExecuteAiControl walk zero steps, so the enemy keeps its
                // tile.
                state.Scratch.MoveString = [ EndOfString ];
                return command;

            case CommandMoveOrder2: return AiMovement.MoveOrder(state, data.Attack, combatant, TargetFollow2, ModeBlockAndCarve);
            case CommandMoveOrder3: return AiMovement.MoveOrder(state, data.Attack, combatant, TargetFollow1, ModeBlockNonMovable);
            case CommandMoveOrder4: return AiMovement.MoveOrder(state, data.Attack, combatant, TargetMoveToPoint, ModeBlockNonMovable);
            case CommandMoveOrder5: return AiMovement.MoveOrder(state, data.Attack, combatant, TargetMoveToPoint, ModeBlockAndCarve);

            // 8, 9 and every other byte without a routine return the
            // command unchanged.
            default:
                return command;
        }
    }

    private static int Move(BattleState state, AiTurnData data, int combatant, int mode, ClassPriorityPolicy classPriority)
    {
        AiMovement.Move(state, data.Attack.Movement, AiMovement.TargetingAttackPosition, combatant, mode, classPriority);
        // Movement never reports failure, so the result is always 0.
        return 0;
    }

    private static void RequireByte(int combatant, string routine)
    {
        if ((combatant & ~0xFF) != 0)
            throw new NotSupportedException(
                $"{routine} with d0 = ${combatant:X}: the AI routines read the combatant as a byte and as a word");
    }

    /// <summary>aicode.asm:335-431. <paramref name="combatant"/> is d0.</summary>
    public static void ExecuteAiControl(BattleState state, AiTurnData data, int combatant)
    {
        var self = BattlefieldGrid.CombatantAt(state, combatant); // aicode.asm:340-341
        var battle = data.Attack.Targeting.Battle;

        // This runs while X and Y still hold the start tile; the position changes only after the
        // walk below.
        BattlefieldMovement.BuildMovementRangeGrid(state, combatant, data.Attack.Movement.LandEffects);

        // Walk the move string (aicode.asm:351-366).
        (var tileX, var tileY) = WalkMoveString(self, state.Scratch.MoveString);
        self.X = tileX;
        self.Y = tileY;

        // Types without a case here, such as Stay, build no range grid.
        switch (state.Scratch.Action.Type)
        {
            case ActionAttack: // aicode.asm:375-377
                BattlefieldRanges.BuildAttackRangeGrid(state, battle, combatant);
                break;

            case ActionCastSpell:
            case ActionBurstRock: // aicode.asm:386-388
                BattlefieldRanges.BuildSpellRangeGrid(state, battle, combatant,
                    state.Scratch.Action.ItemOrSpell & 0xFF);
                break;

            case ActionUseItem: // aicode.asm:401-403
                BuildSpellRangeGridForItemUse(state, data, combatant, state.Scratch.Action.ItemOrSpell);
                break;

            case ActionPrismLaser: // aicode.asm:411-413
                ActionTargets.GetLaserFacing(state, data.Attack.ActionTargets.Lasers, combatant);
                break;
        }
    }

    private static (int TileX, int TileY) WalkMoveString(Combatant c, byte[] moveString)
    {
        // Only bytes before the first 0xFF are steps; a string with none is rejected rather than
        // read past its end.
        var length = Array.IndexOf(moveString, EndOfString); // moveloop.asm:10-12
        if (length < 0)
            throw new NotSupportedException(
                "ExecuteAiControl with a move string that has no terminator in the bytes read");

        // Steps are whole tiles, so dividing by the tile size at the end is exact. From (2,5),
        // steps 0,0,3 give x = 768 + 768 = 1536 and y = 1920 + 384, ending at (4,6).
        var x = c.X * MapTileSize;
        var y = c.Y * MapTileSize;
        for (var i = 0; i < length; i++)
        {
            // Only the low two bits count: 0 adds to x, 1 subtracts from y, 2 subtracts from x, 3
            // adds to y.
            switch (moveString[i] & 3)
            {
                case 0: x += MapTileSize; break;
                case 1: y -= MapTileSize; break;
                case 2: x -= MapTileSize; break;
                default: y += MapTileSize; break;
            }
        }

        return (x / MapTileSize, y / MapTileSize);
    }

    private static void BuildSpellRangeGridForItemUse(BattleState state, AiTurnData data, int user, int item)
    {
        // aicommands.asm:487-541. Clear the occupant, move-cost and movable
        // grids to $FF and the targets, then build the item's spell, if any.
        BattlefieldGrid.RequireCells(state.Scratch.OccupantGrid, "occupant grid");
        BattlefieldGrid.RequireCells(state.Scratch.TotalMoveCostGrid, "total move cost grid");
        BattlefieldGrid.RequireCells(state.Scratch.MovableGrid, "movable grid");
        // The grids and targets are cleared before the spell check, so an item with no spell
        // leaves all three grids at 0xFF and no targets.
        Array.Fill(state.Scratch.OccupantGrid, (byte)0xFF);
        Array.Fill(state.Scratch.TotalMoveCostGrid, (byte)0xFF);
        Array.Fill(state.Scratch.MovableGrid, (byte)0xFF);
        state.Scratch.Targets = [];

        // The item index is the low seven bits of the entry.
        var raw = data.Attack.ActionTargets.Items[item & ItemEntryMaskIndex].UseSpell.Raw;
        if (raw == SpellNothing)
            return;

        BattlefieldRanges.BuildSpellRangeGrid(state, data.Attack.Targeting.Battle, user, raw);
    }

    private static AiSupportData SupportData(AiTurnData data) =>
        new(data.Attack.Targeting.Battle, data.Attack.Targeting.LandEffects, data.Support);

    /// <summary>
    /// A failed heal or support search returns 0xFF instead of 0.
    /// </summary>
    private static int Heal(BattleState state, AiTurnData data, int combatant, int parameter) =>
        AiSupport.Heal(state, SupportData(data), combatant) ? 0 : CommandFailed;

    private static int Support(BattleState state, AiTurnData data, int combatant) =>
        AiSupport.Support(state, SupportData(data), combatant) ? 0 : CommandFailed;
}
