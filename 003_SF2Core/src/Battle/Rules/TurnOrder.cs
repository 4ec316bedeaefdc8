/*
 * Builds each round's turn order in BattleState. Every living combatant in the first 30 slots and
 * in slots 32 to 61 gets one agility-based random score, and fast ones get a second. The entries
 * are sorted highest first into TurnOrder, and CurrentTurn is reset to 0. Allies are scored before
 * enemies, so that loop order fixes the sequence of Sf2Random draws and therefore the result.
 */
using SF2.Core.Random;

namespace SF2.Core.Battle.Rules;

/// <summary>Builds the round's turn order from each living combatant's randomized agility, highest first.</summary>
public static class TurnOrder
{
    private const int Entries = 64;
    private const int AllyCount = 30;
    private const int EnemyCount = 30;
    private const int EnemiesStart = 128;
    private const int EnemySlotsStart = 32;
    private const int SortPasses = 62;
    private const int SortComparisons = 63;
    private const int AgilityMask = 127;
    private const int TwoTurnThreshold = 128;
    private const byte Terminator = 0xFF;

    public static void Generate(BattleState state)
    {
        var who = new byte[Entries];
        var score = new sbyte[Entries];
        // Unused slots keep the Terminator and a score of -1, which is how the used count below
        // finds where the real entries end.
        Array.Fill(who, Terminator);
        Array.Fill(score, (sbyte)-1);

        int count = 0;
        for (int i = 0; i < AllyCount; i++) Add(state, i, who, score, ref count);
        for (int i = 0; i < EnemyCount; i++) Add(state, EnemiesStart + i, who, score, ref count);
        Sort(who, score);

        int used = 0;
        while (used < Entries && who[used] != Terminator) used++;
        var turns = new TurnEntry[used];
        for (int i = 0; i < used; i++) turns[i] = new TurnEntry(who[i], score[i]);
        state.TurnOrder = turns;
        state.CurrentTurn = 0;
    }

    private static void Add(BattleState state, int index, byte[] who, sbyte[] score, ref int count)
    {
        // Enemy numbers start at 128 but live from combatant slot 32 onward, so enemy 128+i reads
        // Combatants[32+i] while its entry keeps 128+i.
        var combatant = state.Combatants[index < EnemiesStart ? index : EnemySlotsStart + (index - EnemiesStart)];
        if (combatant.X < 0 || combatant.Hp == 0) return;

        int limit = combatant.Agility.Current;
        int agility = limit & AgilityMask;
        int chance = agility >> 3;
        int turn = agility;
        turn += Sf2Random.Draw(state, chance);
        turn -= Sf2Random.Draw(state, chance);
        turn += Sf2Random.Draw(state, 3) - 1;
        Emit(index, turn, who, score, ref count);

        // An agility of 128 or more earns a second turn at five sixths of the masked agility.
        if (limit < TwoTurnThreshold) return;
        // The threshold tests the unmasked agility, but the second score uses the masked one: a
        // current agility of 200 masks to 72, giving a second base of 60 and a spread of 7.
        int second = agility * 5 / 6;
        chance = second >> 3;
        turn = second;
        turn += Sf2Random.Draw(state, chance);
        turn -= Sf2Random.Draw(state, chance);
        Emit(index, turn, who, score, ref count);
    }

    private static void Emit(int index, int value, byte[] who, sbyte[] score, ref int count)
    {
        if (count >= Entries)
            throw new NotSupportedException("GenerateBattleTurnOrder emitting more than 64 turn entries " +
                                            "(the ROM overflows BATTLE_TURN_ORDER into CURRENT_BATTLE_TURN)");

        who[count] = (byte)index;
        // Scores are kept as signed bytes, so a value of 130 is stored as -126 and sorts below
        // slower combatants.
        score[count] = (sbyte)(byte)value;
        count++;
    }

    private static void Sort(byte[] who, sbyte[] score)
    {
        for (int pass = 0; pass < SortPasses; pass++)
        {
            for (int i = 0; i < SortComparisons; i++)
            {
                // Only a strictly higher later score swaps, so equal scores keep the order in
                // which they were emitted.
                if (score[i + 1] <= score[i]) continue;
                (who[i], who[i + 1]) = (who[i + 1], who[i]);
                (score[i], score[i + 1]) = (score[i + 1], score[i]);
            }
        }
    }
}
