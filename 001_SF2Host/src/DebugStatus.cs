using System.Globalization;
using SF2.Core.Battle;

namespace SF2.Host;

/// <summary>
/// The harness's status effects (--debug-status SPEC): the allies on the field start the battle
/// with the status effects SPEC names.
/// </summary>
/// <remarks>
/// SPEC is a comma-separated list of effects, each a name with an optional count after a colon:
/// stun, poison, curse and muddle2 are on or off; muddle, sleep, silence, slow, boost and
/// attackup take a count, 3 when none is given. For example "poison,sleep:2".
/// </remarks>
public static class DebugStatus
{
    /// <summary>The count a counted effect takes when the spec names none.</summary>
    private const int DefaultCount = 3;

    /// <summary>Gives every active ally the effects <paramref name="spec"/> names.</summary>
    public static void Give(BattleState state, string spec)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(spec);
        // The spec is read whole before any combatant changes, so a bad one changes nothing.
        _ = Parse(StatusEffects.None, spec);
        foreach (Combatant ally in state.Combatants.Where(c => c.Side == Side.Ally && c.IsActive))
            ally.Status = Parse(ally.Status, spec);
    }

    /// <summary><paramref name="status"/> with the effects of <paramref name="spec"/> added.</summary>
    private static StatusEffects Parse(StatusEffects status, string spec)
    {
        foreach (string part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] pieces = part.Split(':');
            int count = pieces.Length > 1 ? int.Parse(pieces[1], CultureInfo.InvariantCulture) : DefaultCount;
            status = pieces[0].ToLowerInvariant() switch
            {
                "stun" => status with { Stun = true },
                "poison" => status with { Poison = true },
                "curse" => status with { Curse = true },
                "muddle2" => status with { Muddle2 = true },
                "muddle" => status with { Muddle = count },
                "sleep" => status with { Sleep = count },
                "silence" => status with { Silence = count },
                "slow" => status with { Slow = count },
                "boost" => status with { Boost = count },
                "attackup" => status with { AttackUp = count },
                _ => throw new ArgumentException(
                    $"--debug-status {spec}: '{pieces[0]}' is no status effect (stun, poison, curse, muddle2, muddle, sleep, silence, slow, boost, attackup)"),
            };
        }
        return status;
    }
}
