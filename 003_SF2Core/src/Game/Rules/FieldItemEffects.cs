/*
 * Applies an item used from the field menu to one combatant in the saved state and reports the
 * outcome through scripted lines. Use masks the item entry and picks a handler; each handler
 * fetches the combatant from the saved state, changes it, and calls FieldText.Say. The attack,
 * defense, agility, HP and MP boosts draw a random amount from the saved state, report it, then
 * raise the maximum or base value before the current value. The Brave Apple clears EXP, runs
 * LevelUp.Apply, and then reads the result bytes that LevelUp.Apply wrote into the state's scratch
 * buffer. Item indices not handled by the switch do nothing and show no message.
 */
using System;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Services;
using SF2.Core.Random;

namespace SF2.Core.Game.Rules;

/// <summary>
/// Items used from the overworld's USE menu, ported from ItemMenu_UseItemFromUseMenu and its
/// handlers in ITEM.ASM.
/// </summary>
public static class FieldItemEffects
{
    // The item field ANDs off its top bit.
    private const int ItemIndexMask = 0x7F;

    // Item.i's usable-on-field entries this port handles.
    public const int ItemAntidote = 3;
    public const int ItemFairyPowder = 5;
    public const int ItemPowerWater = 9;
    public const int ItemProtectMilk = 10;
    public const int ItemQuickChicken = 11;
    public const int ItemRunningPimento = 12;
    public const int ItemCheerfulBread = 13;
    public const int ItemBrightHoney = 14;
    public const int ItemBraveApple = 15;

    // UseItem_IncreaseStat's draw: Random % 3 + 2.
    private const int StatBoostMin = 2;
    private const int StatBoostMax = 4;

    // The move boost is two tiles, stopping at nine.
    private const int StatBoostMov = 2;
    private const int StatBoostMovCap = 9;

    // The ceilings the gains stop at: agility's base stops at 100 and its current value at 127.
    private const int HpCap = 200;
    private const int MpCap = 200;
    private const int AttCap = 200;
    private const int DefCap = 200;
    private const int AgiBaseCap = 100;
    private const int AgiCurrentCap = 127;
    private const int MovCap = 200;

    /// <summary>
    /// Used in two ways: as the "nothing" marker in level-up result bytes 0 and 6, and as the byte
    /// mask in IsItemUsableOnField.
    /// </summary>
    private const int NoLevelUp = 0xFF;

    /// <summary>
    /// The buffer is eight bytes long, but only bytes 0 to 6 are read here.
    /// </summary>
    private const int LevelUpResultSize = 0x8;

    // The scripted lines of the field-use handlers.
    private const int NoUse = 0x94;
    private const int NoLongerPoisoned = 0x95;
    private const int AttackBoosted = 0x96;
    private const int DefenseBoosted = 0x97;
    private const int AgilityBoosted = 0x98;
    private const int MovementEnlarged = 0x99;
    private const int MaxHpRaised = 0x9A;
    private const int MaxMpRaised = 0x9B;
    private const int NoLongerParalyzed = 0x9C;

    // UseItem_LevelUp's message lines.
    private const int BecameLevel = 0xF4;
    private const int HpUp = 0x10A;
    private const int MpUp = 0x10B;
    private const int AttackUp = 0x10C;
    private const int DefenseUp = 0x10D;
    private const int AgilityUp = 0x10E;
    private const int LearnedSpell = 0x10F;
    private const int SpellLevelUp = 0x110;
    private const int WaitLine = 0xDC3;

    /// <summary>
    /// The lookup key keeps bit 7 because the mask is 0xFF, not 0x7F. An entry of 0x89 is looked up
    /// as 0x89, while Use dispatches it as 9.
    /// </summary>
    public static bool IsItemUsableOnField(ServiceTables tables, int itemEntry) =>
        tables.UsableOnFieldItems.Contains((byte)((itemEntry & NoLevelUp)));

    // ItemMenu_UseItemFromUseMenu: a single target.
    public static void Use(ServiceContext context, BattleData data, int target, int itemEntry)
    {
        // Bit 7 is masked off before dispatch, so 0x8B and 0x0B both reach the Quick Chicken case
        // (11).
        switch (itemEntry & ItemIndexMask)
        {
            case ItemAntidote:
                CurePoison(context, target);
                break;
            case ItemFairyPowder:
                CurePoisonAndParalysis(context, data, target);
                break;
            case ItemPowerWater:
                IncreaseAttack(context, target);
                break;
            case ItemProtectMilk:
                IncreaseDefense(context, target);
                break;
            case ItemQuickChicken:
                IncreaseAgility(context, target);
                break;
            case ItemRunningPimento:
                IncreaseMove(context, target);
                break;
            case ItemCheerfulBread:
                IncreaseHp(context, target);
                break;
            case ItemBrightHoney:
                IncreaseMp(context, target);
                break;
            case ItemBraveApple:
                LevelUpByApple(context, data, target);
                break;
        }
    }

    private static void CurePoison(ServiceContext context, int target)
    {
        Combatant combatant = Combatant(context, target);
        bool wasPoisoned = combatant.Status.Poison;
        // Poison is cleared whether or not it was set. Only the message depends on the earlier
        // value.
        combatant.Status = combatant.Status with { Poison = false };

        if (wasPoisoned)
        {
            FieldText.Say(context, NoLongerPoisoned, [target]);
        }
        else
        {
            FieldText.Say(context, NoUse);
        }
    }

    private static void CurePoisonAndParalysis(ServiceContext context, BattleData data, int target)
    {
        Combatant combatant = Combatant(context, target);
        bool cured = false;

        // Poison and paralysis are checked separately. A target with both gets two lines, poison
        // first, and cured stays true if either was removed.
        if (combatant.Status.Poison)
        {
            combatant.Status = combatant.Status with { Poison = false };
            FieldText.Say(context, NoLongerPoisoned, [target]);
            cured = true;
        }

        if (combatant.Status.Stun)
        {
            combatant.Status = combatant.Status with { Stun = false };
            FieldText.Say(context, NoLongerParalyzed, [target]);
            cured = true;
        }

        // The no-use line appears only when neither status was present.
        if (!cured)
        {
            FieldText.Say(context, NoUse);
        }

        // CalcNewStats always runs here, whether or not anything was cured.
        DerivedStats.UpdateCombatantStats(context.State.Saved, target, data.Items);
    }

    // The base and the current total are raised with the same draw, and the message
    // names the draw rather than the amount finally stored.
    private static void IncreaseAttack(ServiceContext context, int target)
    {
        Combatant combatant = Combatant(context, target);
        int boost = DrawStatBoost(context);

        // The message is shown before any stat changes, so it always shows the raw draw, even when
        // the cap then trims the gain.
        FieldText.Say(context, AttackBoosted, [target], boost);

        combatant.Attack = combatant.Attack with
        {
            Base = DerivedStats.IncreaseAndClampByte(combatant.Attack.Base, boost, AttCap),
        };
        // The current value uses the same 200 cap as the base. For example, a current of 199 with
        // a draw of 3 stops at 200.
        combatant.Attack = combatant.Attack with
        {
            Current = DerivedStats.IncreaseAndClampByte(combatant.Attack.Current, boost, AttCap),
        };
    }

    private static void IncreaseDefense(ServiceContext context, int target)
    {
        Combatant combatant = Combatant(context, target);
        int boost = DrawStatBoost(context);

        FieldText.Say(context, DefenseBoosted, [target], boost);

        combatant.Defense = combatant.Defense with
        {
            Base = DerivedStats.IncreaseAndClampByte(combatant.Defense.Base, boost, DefCap),
        };
        combatant.Defense = combatant.Defense with
        {
            Current = DerivedStats.IncreaseAndClampByte(combatant.Defense.Current, boost, DefCap),
        };
    }

    private static void IncreaseAgility(ServiceContext context, int target)
    {
        Combatant combatant = Combatant(context, target);
        int boost = DrawStatBoost(context);

        FieldText.Say(context, AgilityBoosted, [target], boost);

        // The base agility stops at 100 rather than 127.
        combatant.Agility = combatant.Agility with
        {
            Base = DerivedStats.IncreaseAndClamp7Bits(combatant.Agility.Base, boost, AgiBaseCap),
        };
        // The current agility is passed a ceiling of 127, while the base above is passed 100. With
        // a base of 98 and a current of 120, a draw of 4 gives 100 and 124.
        combatant.Agility = combatant.Agility with
        {
            Current = DerivedStats.IncreaseAndClamp7Bits(combatant.Agility.Current, boost, AgiCurrentCap),
        };
    }

    // A base move of nine gains nothing and one of eight gains one tile; the rest gain two.
    private static void IncreaseMove(ServiceContext context, int target)
    {
        Combatant combatant = Combatant(context, target);
        // Move does not use a random draw. The gain depends only on the base: 9 gains 0, 8 gains
        // 1, and anything else gains 2. The same gain is then added to the current value.
        int boost = combatant.Move.Base switch
        {
            StatBoostMovCap => 0,
            StatBoostMovCap - 1 => 1,
            _ => StatBoostMov
        };

        // The line is shown even when the gain is 0, with the number 0.
        FieldText.Say(context, MovementEnlarged, [target], boost);

        combatant.Move = combatant.Move with
        {
            Base = DerivedStats.IncreaseAndClampByte(combatant.Move.Base, boost, MovCap),
        };
        combatant.Move = combatant.Move with
        {
            Current = DerivedStats.IncreaseAndClampByte(combatant.Move.Current, boost, MovCap),
        };
    }

    // The maximum is raised first, then the current hit points by the same draw up to it.
    private static void IncreaseHp(ServiceContext context, int target)
    {
        Combatant combatant = Combatant(context, target);
        int boost = DrawStatBoost(context);

        FieldText.Say(context, MaxHpRaised, [target], boost);

        // The maximum rises first so that the current HP can be clamped to the new maximum. For
        // example, 20/20 with a draw of 3 becomes 23/23, but 198/199 stops at 200/200.
        combatant.HpMax = DerivedStats.IncreaseAndClampWord(combatant.HpMax, boost, HpCap);
        combatant.Hp = DerivedStats.IncreaseAndClampWord(combatant.Hp, boost, combatant.HpMax);
    }

    private static void IncreaseMp(ServiceContext context, int target)
    {
        Combatant combatant = Combatant(context, target);

        // A non-caster never spends its magic points, so the use is refused before the draw.
        if (combatant.MpMax == 0)
        {
            FieldText.Say(context, NoUse);
            return;
        }

        int boost = DrawStatBoost(context);
        FieldText.Say(context, MaxMpRaised, [target], boost);

        // As with HP, the maximum MP rises first so that the current MP can be clamped to it.
        combatant.MpMax = DerivedStats.IncreaseAndClampByte(combatant.MpMax, boost, MpCap);
        combatant.Mp = DerivedStats.IncreaseAndClampByte(combatant.Mp, boost, combatant.MpMax);
    }

    // UseItem_LevelUp: the EXP is cleared, the level is raised, and each gain is reported.
    private static void LevelUpByApple(ServiceContext context, BattleData data, int target)
    {
        BattleState state = context.State.Saved;

        // EXP is set to zero before LevelUp.Apply runs, even when no level is gained.
        Combatant(context, target).Exp = 0;

        // Replacing a buffer of the wrong size gives LevelUp.Apply eight bytes to write, so the
        // reads of result[0] to result[6] below stay in range.
        if (state.Scratch.LevelUpResult.Length != LevelUpResultSize)
        {
            state.Scratch.LevelUpResult = new byte[LevelUpResultSize];
        }

        LevelUp.Apply(state, target, data);

        byte[] result = state.Scratch.LevelUpResult;
        // The target's name is stored here because the gain lines below pass an empty name list.
        // Say then stores no names, so the target remains in the first name slot and only the
        // number changes.
        FieldText.SetDialogueWords(context, [target]);

        // A character already at the top of the table gets the no-use line.
        if (result[0] == NoLevelUp)
        {
            FieldText.Say(context, NoUse);
        }
        else
        {
            // Byte 0 holds the new level. Bytes 1 to 5 hold the HP, MP, attack, defense and
            // agility gains, and any gain of zero is skipped.
            FieldText.Say(context, BecameLevel, [target], result[0]);

            if (result[1] != 0)
            {
                FieldText.Say(context, HpUp, [], result[1]);
            }

            if (result[2] != 0)
            {
                FieldText.Say(context, MpUp, [], result[2]);
            }

            if (result[3] != 0)
            {
                FieldText.Say(context, AttackUp, [], result[3]);
            }

            if (result[4] != 0)
            {
                FieldText.Say(context, DefenseUp, [], result[4]);
            }

            if (result[5] != 0)
            {
                FieldText.Say(context, AgilityUp, [], result[5]);
            }

            if (result[6] != NoLevelUp)
            {
                // Byte 6 holds the spell index in its low six bits and the level minus one in its
                // top two bits. For example, 0x45 gives spell 5 at level 2, which shows
                // SpellLevelUp. A byte of 0x05 gives level 1, which shows LearnedSpell with the
                // target and the spell.
                int spell = result[6] & 0x3F;
                int level = (result[6] >> 6) + 1;
                if (level == 1)
                {
                    FieldText.Say(context, LearnedSpell, [target, spell]);
                }
                else
                {
                    FieldText.Say(context, SpellLevelUp, [spell], level);
                }
            }
        }

        // The wait line follows every apple use, including the no-use case.
        FieldText.Say(context, WaitLine);
    }

    /// <summary>
    /// The draw is given a range of three and then offset by StatBoostMin, so draws of 0, 1 or 2
    /// become boosts of 2, 3 or 4. The draw consumes randomness from the saved state.
    /// </summary>
    private static int DrawStatBoost(ServiceContext context) =>
        Sf2Random.Draw(context.State.Saved, StatBoostMax - StatBoostMin + 1) + StatBoostMin;

    /// <summary>
    /// Looks up the combatant in the saved state on each call. Each handler fetches it once and
    /// changes that instance in place.
    /// </summary>
    private static Combatant Combatant(ServiceContext context, int target) =>
        DerivedStats.CombatantAt(context.State.Saved, target);
}
