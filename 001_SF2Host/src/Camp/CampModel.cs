using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Data;
using SF2.Core.Game;
using System.Collections.Immutable;

namespace SF2.Host.Camp;

/// <summary>The engine-side camp data construction: the starting state
/// and the caravan menu's scenario fixtures.</summary>
public static class CampModel
{
    /// <summary>
    /// Builds the camp's state from the ROM: the new-game setup, then
    /// either the preset party or the named fixture.
    /// </summary>
    public static BattleState Start(BattleSessionData data, int battle, ushort seed, string? scenario)
    {
        var state = BattleStart.FromRom(data, battle, seed);
        var game = new GameState { Saved = state };
        // The fixture path reseeds with 0x1234 afterwards, so this seed holds only for the preset
        // party.
        state.Rng = new RngState(seed, 0);
        NewGame.Run(game, data.Battle);
        if (scenario is null)
            state = PartyPreset.Apply(state, data, PartyPreset.BattleLevel(data, battle));
        else
            Fixture(state, data, scenario);
        state.Battle = null;
        return state;
    }

    /// <summary>
    /// The caravan menu's scenario fixtures: party membership, items and
    /// caravan storage per scenario, then a fixed RNG seed.
    /// </summary>
    public static void Fixture(BattleState state, BattleSessionData data, string name)
    {
        var items = data.Items;
        // An unknown name reaches default and throws before the state is changed.
        switch (name)
        {
            case "party-no-reserve":
                Force(state, joined: [0, 1, 2, 3], active: [0, 1, 2, 3],
                    cls: 0);
                break;
            case "party-immediate":
                Force(state, joined: [0, 1, 2, 3], active: [0, 1],
                    cls: 0);
                break;
            case "party-dead":
                Force(state, joined: [0, 1, 2, 3], active: [0, 1],
                    cls: 0);
                // Must follow Force, which gives every joined ally level 2 and 30 HP and would
                // overwrite these values.
                PokeCombatant(state, 3, cls: 4, level: 3, hp: 0);
                break;
            case "party-relief":
                // Fourteen joined and twelve active, so the active flags run from 32 to 43.
                Force(state, joined: [..Enumerable.Range(0, 14)],
                    active: [..Enumerable.Range(0, 12)], cls: 0);
                break;
            case "party-purge":
                Force(state, joined: [0, 1, 2, 3, 4], active: [0, 1, 2, 3],
                    cls: 0);
                break;
            case "party-purge-empty":
                // With no active ally, only the joined flags 0 to 2 are set.
                Force(state, joined: [0, 1, 2], active: [],
                    cls: 0);
                break;
            case "depot-look-tools":
                Force(state, joined: [0, 1, 2], active: [0, 1, 2], cls: 0);
                state.CaravanItems = [0, 112, 126];   // medical herb, wooden panel, chirrup sandals
                break;
            case "depot-look-equipment":
                Force(state, joined: [0, 1, 2, 3, 4, 5], active: [0, 1, 2, 3, 4, 5], cls: 0);
                // Poked after Force so class 17 survives.
                PokeCombatant(state, 5, cls: 17, level: 2, hp: 30);   // a Wiz
                state.CaravanItems = [57, 19, 40, 25];   // short sword, power ring, heat axe, evil ring
                break;
            case "depot-deposit":
                Force(state, joined: [0, 1, 2], active: [0, 1, 2], cls: 0);
                SetItem(state, 0, 0, 0);
                // 185 is item 57 with the equipped bit, and 153 is item 25 with it.
                SetItem(state, 0, 1, 185);
                SetItem(state, 0, 2, 153);
                // One caravan entry holding item 0.
                state.CaravanItems = new byte[1];
                break;
            case "depot-deposit-full":
                Force(state, joined: [0, 1], active: [0, 1], cls: 0);
                SetItem(state, 0, 0, 0);
                // Sixty-four caravan entries, all item 0.
                state.CaravanItems = Enumerable.Repeat((byte)0, 64).ToArray();
                break;
            case "depot-derive":
                Force(state, joined: [0, 1, 2], active: [0, 1, 2], cls: 0);
                SetItem(state, 0, 0, 57);
                // Ally 1's four slots all hold item 0. Ally 2 gets an equipped item 25, then three
                // item 0s.
                for (var i = 0; i < 4; i++) SetItem(state, 1, i, 0);
                SetItem(state, 2, 0, 153);
                for (var i = 1; i < 4; i++) SetItem(state, 2, i, 0);
                // Two caravan entries, both item 0.
                state.CaravanItems = new byte[2];
                break;
            case "depot-drop":
                Force(state, joined: [0, 1], active: [0, 1], cls: 0);
                state.CaravanItems = [0, 25, 112, 0];
                break;
            case "depot-empty":
                Force(state, joined: [0, 1], active: [0, 1], cls: 0);
                SetItem(state, 0, 0, 0);   // Medical Herb
                state.CaravanItems = [];
                break;
            case "smoke":
                Force(state, joined: [0, 1, 2, 3], active: [0, 1], cls: 0);
                SetItem(state, 0, 0, 0);     // Medical Herb
                SetItem(state, 1, 0, 0);     // Medical Herb
                SetItem(state, 1, 1, 185);   // equipped Short Sword
                state.CaravanItems = [0, 25];
                state.Gold = 5000;
                break;
            case "item-empty":
                Force(state, joined: [0, 1, 2, 3], active: [0, 1, 2, 3], cls: 0);
                SetItem(state, 0, 0, 0);
                // 127 is the value SetItem fills empty slots with, so ally 3 carries nothing.
                for (var i = 0; i < 4; i++) SetItem(state, 3, i, 127);
                break;
            case "item-use":
                Force(state, joined: [0, 1, 2, 3, 4, 5], active: [0, 1, 2, 3, 4, 5], cls: 0);
                SetItem(state, 0, 0, 3);                // Antidote
                SetItem(state, 1, 0, 0);
                break;
            case "item-give":
                Force(state, joined: [0, 1, 2, 3, 4, 5], active: [0, 1, 2, 3, 4, 5], cls: 0);
                SetItem(state, 0, 0, 58);   // Middle Sword
                SetItem(state, 1, 0, 0);
                break;
            case "item-equip":
                Force(state, joined: [0, 1], active: [0, 1], cls: 0);
                SetItem(state, 0, 0, 185);   // equipped Short Sword
                SetItem(state, 0, 1, 58);    // Middle Sword
                SetItem(state, 1, 0, 185);   // equipped Short Sword
                break;
            case "item-drop":
                Force(state, joined: [0, 1, 2, 3], active: [0, 1, 2, 3], cls: 0);
                SetItem(state, 0, 0, 0);     // Medical Herb
                SetItem(state, 0, 1, 25);    // Evil Ring
                SetItem(state, 0, 2, 112);   // Wooden Panel
                SetItem(state, 0, 3, 147);   // equipped Power Ring
                SetItem(state, 1, 0, 153);   // equipped Evil Ring
                SetItem(state, 2, 0, 0);     // Medical Herb
                break;
            default: throw new ArgumentOutOfRangeException(nameof(name), name, "not a caravan scenario fixture");
        }

        // Every scenario replays from the same RNG seed, whatever seed Start was given.
        state.Rng = new RngState(0x1234, 0);
        // Runs after all class, level and HP pokes so it sees them, including the 0 HP set by
        // party-dead.
        AllyStart.HealLivingAndImmortalAllies(state, items);
        ForceMembership.UpdateForce(state);   // arrangement + lineup glyphs
    }

    /// <summary>Ally slots joined + active on top of the loader's
    /// baseline; every joined ally gets the fixture class, level 2 and
    /// 30 HP.</summary>
    private static void Force(BattleState state, IReadOnlyList<int> joined, IReadOnlyList<int> active, int cls)
    {
        // Re-applying a scenario over a previous battle's state is what
        // host-parity replays do; strip rather than assume empty.
        state.SetFlags = [.. state.SetFlags.Where(flag => flag is < 0 or > 61)];
        // Ally numbers must stay from 0 to 29 so the active flag 32 + ally falls inside the
        // stripped 0 to 61 range. Each rebuild keeps the list distinct and ascending.
        foreach (var ally in joined)
            state.SetFlags = [.. state.SetFlags.Append(ally).Distinct().Order()];
        foreach (var ally in active)
            state.SetFlags = [.. state.SetFlags.Append(32 + ally).Distinct().Order()];
        foreach (var ally in joined)
            // Ally 1 stays class 4; the rest take the fixture class.
            PokeCombatant(state, ally, cls: ally == 1 ? 4 : cls, level: 2, hp: 30);
    }

    private static void PokeCombatant(BattleState state, int ally, int cls, int level, int hp)
    {
        // First throws when no ally has this index, so fixtures may name only allies the loader
        // created.
        var combatant = state.Combatants.First(c => c.Side == Side.Ally && c.Index == ally);
        combatant.Class = cls;
        combatant.Level = level;
        combatant.Hp = hp;
    }

    /// <summary>Sets one item slot: the low seven bits are the item, the
    /// top bit marks it equipped. An ally without slots first gets four
    /// empty ones.</summary>
    private static void SetItem(BattleState state, int ally, int slot, int item)
    {
        var combatant = state.Combatants.First(c => c.Side == Side.Ally && c.Index == ally);
        // Existing slots are kept, so slots a fixture leaves alone keep the items the ally already
        // had.
        if (combatant.Items.Length == 0)
            combatant.Items = Enumerable.Range(0, 4)
                .Select(_ => new ItemSlot(127, false, false, false, false)).ToArray();
        // The slot must be below the slot count, which is 0 to 3 after the fill above. An item
        // value of 185 becomes item 57, equipped.
        combatant.Items[slot] = new ItemSlot(item & 127, (item & 128) != 0, false, false, false);
    }

    private static class CaravanClasses
    {
        public const int Sdmn = 0;
        public const int Prst = 4;
        public const int Wiz = 17;
    }

    private static class CaravanItems
    {
        public const int MedicalHerb = 0;
        public const int Antidote = 3;
        public const int PowerWater = 9;
        public const int PowerRing = 19;
        public const int EvilRing = 25;
        public const int HeatAxe = 40;
        public const int ShortSword = 57;
        public const int MiddleSword = 58;
        public const int WoodenPanel = 112;
        public const int ChirrupSandals = 126;
        /// <summary>
        /// ShortSword | EquippedBit is 185, the value fixtures pass for an equipped Short Sword.
        /// </summary>
        public const int EquippedBit = 128;
    }
}
