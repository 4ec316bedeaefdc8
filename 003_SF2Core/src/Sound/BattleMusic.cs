namespace SF2.Core.Sound;

public static class BattleMusic
{
    public const int Nothing = 0;
    public const int Town = 8;
    public const int Mitula = 14;
    public const int Castle = 38;
    public const int BattleTheme3 = 33;
    public const int BattleTheme1 = 34;
    public const int MitulaShrine = 40;

    /// <summary>
    /// The command that plays a map area's music. In battle, silence, town and Mitula music
    /// become battle theme 3, castle and shrine music battle theme 1; any other value plays as it is.
    /// </summary>
    public static SoundCommand PlayMapMusic(int mapAreaMusic, bool inBattle)
    {
        var term = mapAreaMusic;
        if (inBattle)
        {
            // Only these five values are remapped, and only in battle. For example, 8 plays as 33
            // and 38 plays as 34.
            if (term is Town or Mitula or Nothing)
                term = BattleTheme3;
            else if (term is Castle or MitulaShrine)
                term = BattleTheme1;
        }

        return SoundCommand.FromWord(term);
    }
}
