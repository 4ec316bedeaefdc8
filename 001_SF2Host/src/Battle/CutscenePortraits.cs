using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Data;

namespace SF2.Host.Battle;

/// <summary>Who a cutscene's speaker looks, sounds and is called like, read
/// from the combatants on the field.</summary>
public static class CutscenePortraits
{
    /// <summary>
    /// Portrait numbers 0..30 are read as party indices when a class portrait is picked.
    /// </summary>
    const int AllyCount = 30;

    /// <summary>
    /// An ally with no name shows as "ALLY" plus its index, and an enemy goes by its type's name.
    /// </summary>
    public static CutsceneSupport For(RomContent content)
        => new CutsceneSupport(
            content.Text,
            (BattleState state, int speaker) => PortraitOf(content, state, speaker),
            (Combatant c) => c.Side != Side.Ally
                ? content.EnemyName(c.EnemyType.Value)
                : c.Name ?? $"ALLY {c.Index}",
            (BattleState state, int speaker) => SpeechSfxOf(content, state, speaker));

    /// <summary>The map sprite a combatant is drawn with in battle.</summary>
    static int MapSpriteOf(RomContent content, BattleState state, Combatant who)
        => who.Side == Side.Ally
            ? content.CombatantSprites.ForAllyInBattle(who.Index, who.Class.Value, f => state.SetFlags.Contains(f))
            : content.CombatantSprites.ForEnemy(who.EnemyType.Value);

    /// <summary>The speech sound of a combatant, or 0 when there is none.</summary>
    public static int SpeechSfxOf(RomContent content, BattleState state, int combatant)
    {
        // A speaker absent from the field has no speech sound.
        var who = state.Combatants.FirstOrDefault(c => c.Index == combatant);
        if (who is null) return 0;
        return content.DialoguePortraits.SpeechSfxOf(MapSpriteOf(content, state, who));
    }

    /// <summary>The portrait of a combatant, or -1 when there is none. An
    /// ally in one of the classes below uses that class's portrait.</summary>
    public static int PortraitOf(RomContent content, BattleState state, int combatant)
    {
        var who = state.Combatants.FirstOrDefault(c => c.Index == combatant);
        // A speaker absent from the field has no portrait.
        if (who is null) return -1;

        int portrait = content.DialoguePortraits.PortraitOf(MapSpriteOf(content, state, who));
        // Negative values (none) and values above 30 are returned unchanged.
        if (portrait < 0 || portrait > AllyCount) return portrait;

        // The portrait number is looked up as a party index. If no such member exists, its class
        // is null and the portrait is kept as is.
        return state.Combatants.FirstOrDefault(c => c.Side == Side.Ally && c.Index == portrait)?.Class switch
        {
            12 => 47,
            26 => 48,
            24 => 49,
            27 => 50,
            28 => 51,
            _ => portrait,
        };
    }
}
