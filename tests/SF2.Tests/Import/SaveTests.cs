/*
 * Round-trips full game states through save RAM and checks the slot checksum and the save block's
 * range checks. State builds a game state whose values shift with n, so slots 0 and 1 hold
 * different data; both are written into one image and each is read back, compared field by field
 * and checked against its stored checksum byte. A bit flipped in slot 1 must change only that
 * slot's checksum, and single out-of-range option bytes in an otherwise zeroed block must make
 * SavedBlock.Read throw.
 */
using System.IO;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Game;
using SF2.Import.Saves;

namespace SF2.Tests.Import;

public class SaveTests
{
    /// <summary>
    /// Save RAM image size: 0x4000 = 16384 bytes, room for both slots.
    /// </summary>
    const int SramSize = 0x4000;

    /// <summary>
    /// A game state with every saved field set, an ally in slot 0 and an enemy in slot 33; the other
    /// combatants are the blank ones a zeroed block reads as. <paramref name="n"/> varies the values.
    /// </summary>
    static GameState State(int n)
    {
        // Reading an all-zero block supplies the blank combatants, so the ones left unset compare
        // equal after a round trip.
        Combatant[] combatants = SavedBlock.Read(new byte[SavedBlock.Size]).Saved.Combatants;
        combatants[0] = new Combatant
        {
            Index = 0, Side = Side.Ally, Name = "Bowie" + n, Class = 2 + n, Level = 7, HpMax = 300 + n, Hp = 12,
            MpMax = 9, Mp = 8, Attack = new(20, 21), Defense = new(22, 23), Agility = new(24, 25), Move = new(5, 6),
            Resistance = new(0x1234, 0x0102), Prowess = new(3, 4),
            Items = [new(5, true, false, false, true), new(6, false, true, true, false), new(0x7F, false, false, false, false), new(9 + n, false, false, false, false)],
            Spells = [new(1, 1), new(5, 4), new(0x3F, 1), new(2 + n, 2)],
            Status = new(true, false, true, false, 1, 2, 3, 0, 1, 2),
            X = -1, Y = 7, Exp = 99, MoveType = 3, AiCommandSet = 2, Kills = 300, Defeats = 4,
            Activation = 4, // an ally's activation shares bytes 52-53 with its defeats
        };
        combatants[33] = new Combatant
        {
            Index = 129, Side = Side.Enemy, Name = null!, SpellPower = 3, Level = 10 + n, HpMax = 40, Hp = 40,
            Items = [new(7, true, true, false, false), new(0x7F, false, false, false, false), new(0x7F, false, false, false, false), new(0x7F, false, false, false, false)],
            Spells = [new(0x3F, 1), new(0x3F, 1), new(0x3F, 1), new(0x3F, 1)],
            Status = StatusEffects.None, X = 4, Y = 5, MoveType = 1, AiCommandSet = 6, Activation = 0x0102,
            PrimaryOrder = 1, SecondaryOrder = 2, Region1 = 3, Region2 = 4, EnemyType = 9 + n,
        };
        // The suspend-battle seconds 0x01020304 use four distinct bytes, so a byte-order slip
        // reads back as a different value.
        return new GameState
        {
            Saved = new BattleState
            {
                Combatants = combatants, Battle = 7 + n, Map = 20, Area = new(1, 2, 30, 40),
                TurnOrder = [new(0, 5), new(33, -3)], CurrentTurn = 1, SetFlags = [0, 9 + n, 1023], Gold = 123456u + (uint)n,
                DealsItems = Enumerable.Range(n, 64).Select(i => (byte)i).ToArray(), CaravanItems = [1, 2, (byte)(3 + n)],
                EnemyItemDropFlags = [0, 31],
            },
            PlayerType = PlayerVehicle.Caravan, EgressMap = 12 + n, Raft = new(3, 4, 5), MessageSpeed = 2,
            NoBattleMessages = true, SuspendedBattleSeconds = 0x01020304, SpecialBattleRecord = 77, MithrilOrders = [1, 2, 3, 4 + n],
        };
    }

    [Fact]
    public void AGameStateWrittenToEachSlotReadsBackEqualUnderItsChecksum()
    {
        byte[] sram = SaveRam.WriteSlot(new byte[SramSize], 0, State(0));
        // Slot 1 is written over the image that already holds slot 0, so the loop also shows slot
        // 0 survives the second write.
        sram = SaveRam.WriteSlot(sram, 1, State(1));

        for (int slot = 0; slot < 2; slot++)
        {
            // State(slot) rebuilds the values written to that slot, since n equals the slot
            // number.
            Assert.Equivalent(State(slot), SaveRam.ReadSlot(sram, slot), strict: true);
            Assert.Equal(sram[SaveRam.ChecksumOffset(slot)], SaveRam.Checksum(sram, slot));
            Assert.True(SaveRam.IsUsed(sram, slot));
        }
    }

    [Fact]
    public void ADamagedSlotNoLongerMatchesItsStoredChecksum()
    {
        byte[] sram = SaveRam.WriteSlot(new byte[SramSize], 0, State(0));
        sram = SaveRam.WriteSlot(sram, 1, State(1));

        // Flips bit 4 (0x10) of the last stored byte of slot 1's block.
        sram[SaveRam.StoredOffset(1, SavedBlock.Size - 1)] ^= 0x10;

        Assert.NotEqual(sram[SaveRam.ChecksumOffset(1)], SaveRam.Checksum(sram, 1));
        // Slot 0's checksum must still match, so damage in slot 1 stays in slot 1.
        Assert.Equal(sram[SaveRam.ChecksumOffset(0)], SaveRam.Checksum(sram, 0));
    }

    [Theory]
    [InlineData(3856, 3)] // PLAYER_TYPE past the raft
    [InlineData(3863, 4)] // MESSAGE_SPEED above 3
    [InlineData(3864, 2)] // NO_BATTLE_MESSAGES_TOGGLE above 1
    public void ABlockWithAnOptionOutOfRangeIsRefused(int offset, byte value)
    {
        // A zeroed block reads without error, so the one option byte set below is the only cause
        // of refusal.
        byte[] block = new byte[SavedBlock.Size];
        block[offset] = value;
        Assert.Throws<InvalidDataException>(() => SavedBlock.Read(block));
    }
}
