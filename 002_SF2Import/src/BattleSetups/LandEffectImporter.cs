/*
 * Wraps each of the 208 bytes from LandEffects in a LandEffectMoveCost, in ROM order, and collects
 * them into a LandEffectTable; no byte is checked.
 */
namespace SF2.Import.BattleSetups;

using System.Collections.Immutable;
using SF2.Core.Data.Battles;

/// <summary>Reads the table at <c>$D824</c></summary>
public static class LandEffectImporter
{
    /// <summary>Imports all 208 bytes</summary>
    public static LandEffectTable Import(RomImage rom)
    {
        var builder = ImmutableArray.CreateBuilder<LandEffectMoveCost>(208);
        for (int i = 0; i < 208; i++)
        {
            builder.Add(new LandEffectMoveCost(rom.U8(BattleTableLocations.LandEffects + (uint)i)));
        }

        return new LandEffectTable(builder.MoveToImmutable());
    }
}
