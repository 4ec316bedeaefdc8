/*
 * Fixed numbers for the caravan and church services: numbers named for caravan messages, a storage
 * limit, portrait numbers and church costs. The three caravan text classes never reuse a value
 * among them, so each name picks out a different number. As const fields, they are copied into
 * callers at compile time.
 */
namespace SF2.Core.Data.Services;

/// <summary>
/// These run from 93 to 103 without a gap, right after CaravanText's 90 to 92.
/// </summary>
public static class CaravanDescriptionMessages
{
    public const int ItemHasEffect = 93;
    public const int ItemHasNoEffect = 94;
    public const int Everybody = 95;
    public const int ItemIsFor = 96;
    public const int ItemForNobody = 97;
    public const int ItemForName = 98;
    public const int NewLine = 99;
    public const int ToEquip = 100;
    public const int SellPrice = 101;
    public const int Unsellable = 102;
    public const int ChirrupSandals = 103;
}

public static class CaravanLimits
{
    public const int MaximumItems = 64;
}

/// <summary>
/// TakeItEasy at 10 stands apart, and the rest run from 81 to 89 without a gap.
/// </summary>
public static class CaravanMessages
{
    public const int TakeItEasy = 10;
    public const int SorryThereIsNoRoom = 81;
    public const int TheStorehouseIsEmpty = 82;
    public const int StoreWhoseItem = 83;
    public const int PassTheItemToWhom = 84;
    public const int DiscardWhichItem = 85;
    public const int ChooseWhichItem = 86;
    public const int ItemIsNowInTheStorehouse = 87;
    public const int CharacterNowHasTheItem = 88;
    public const int AppraiseWhichItem = 89;
}

public static class CaravanPortraits
{
    public const int Rohde = 11;
    public const int Astral = 31;
}

public static class CaravanText
{
    public const int ChangeYourMind = 4;
    public const int WhoJoinsTheBattleParty = 15;
    public const int WhoQuitsTheBattleParty = 16;
    public const int ReturnsToTheCaravan = 17;
    public const int ThereAreNoReliefs = 18;
    public const int JoinerIsDead = 19;
    public const int LeaderCannotLeave = 20;
    public const int FightBravely = 21;
    public const int TakeARest = 22;
    public const int ChooseARelief = 23;
    public const int CannotRemoveCursedItem = 30;
    public const int CannotDiscardItem = 37;
    public const int ItemIsExchangedFor = 41;
    public const int DiscardedTheItem = 42;
    public const int ConfirmDiscard = 44;
    public const int ItemIsAWeapon = 90;
    public const int ItemIsARing = 91;
    public const int ItemIsATool = 92;
}

/// <summary>
/// Not every member is a price: MinimumPromotionLevel names a level and CureCursePriceShift a
/// shift, so neither should be read as a cost.
/// </summary>
public static class ChurchCosts
{
    public const int RaisePerLevel = 10;
    public const int RaiseSurchargeForPromotedClass = 200;
    public const int CurePoison = 10;
    public const int CureStun = 20;
    public const int MinimumPromotionLevel = 20;
    public const int CureCursePriceShift = 2;
}
