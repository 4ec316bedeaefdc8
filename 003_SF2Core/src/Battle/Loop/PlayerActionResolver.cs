using System;
using System.Collections.Generic;

namespace SF2.Core.Battle.Loop;

// Resolving ONE player action for an ally through the battle machine, so
// that every caller resolves move, attack, spell and item actions through
// one path.
public static class PlayerActionResolver
{
    // The events the machine records for the action. The action must stand
    // on the actor's square, else an ArgumentException is thrown.
    public static IReadOnlyList<BattleEvent> Resolve(
        BattleState state, BattleSessionData data, ILevelUp levelUp, int actor, TurnAction action)
    {
        // Each call builds its own machine over the given state, so the returned events are this
        // machine's after the single choice.
        BattleMachine machine = new(state, data, new BattleSessionOptions(
            EnemyPolicy.RefuseUntilAiPorted, LevelUp: levelUp));
        Combatant combatant = machine.Find(actor);
        // Nothing here moves the actor; the action must be taken from the square it already stands
        // on, compared by X and Y.
        if (action.Destination != new GridPoint(combatant.X, combatant.Y))
            throw new ArgumentException(
                $"combatant {actor} stands on ({combatant.X}, {combatant.Y}), not on {action.Destination}",
                nameof(action));
        machine.PlayChoice(actor, action);
        return machine.Events;
    }
}

// A square on the battle grid.
public readonly record struct GridPoint(int X, int Y);

// A player action with the square the actor acts from.
public abstract record TurnAction(GridPoint Destination);

// Waiting on the spot.
public sealed record StayAction(GridPoint Destination) : TurnAction(Destination);

// Attacking the combatant `Target`.
public sealed record AttackAction(GridPoint Destination, int Target) : TurnAction(Destination);

// Casting the spell in the actor's spell list at index `SpellSlot` on
// `Target`. `Level` is the cast level; null leaves it to the resolver.
public sealed record CastSpellAction(GridPoint Destination, int SpellSlot, int Target, int? Level = null)
    : TurnAction(Destination);

// Using or giving the item in the actor's bag at index `ItemSlot` with
// `Target`. `TradeSlot` chooses the target's item to exchange in a trade;
// null keeps the default.
public sealed record GiveItemAction(GridPoint Destination, int ItemSlot, int Target, int? TradeSlot = null)
    : TurnAction(Destination);
