/*
 * Shows four clouds on sprites 38 to 41 around a base point chosen by the mirrored side, after
 * queuing three recoloured palette entries. Each cloud cycles through six phases: a hidden pause,
 * a build at a random offset from the base, then four tile frames held five updates each. Toggle
 * is cleared on the update where the countdown reads zero.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

// Debuff's four cycling cloud sprites appear at random spots near the target with their own palette rows, step
// through their frames on a five-frame scheduler and respawn after a random pause.
public sealed class DebuffAnimation : SpellAnimation
{
    private const string Palettes = "debuff.palette";
    private const string Cloud = "debuff.cloud";
    private const string Frames = "debuff.frames";
    private const int Tileset = 9;
    private const int FlashColor = 0xE22;
    private const int Clouds = 4;
    private const int PaletteAndPriority = 0xC000;
    private readonly int _palette;
    private int _baseX;
    private int _baseY;

    /// <summary>
    /// This is a byte offset into the palette table. Each variant holds three 16-bit colours (6
    /// bytes), so index 27 reads the second set and 28 the third; any other index reads the first.
    /// </summary>
    public DebuffAnimation(SpellStage stage, int index) : base(stage) => _palette = index switch { 27 => 6, 28 => 12, _ => 0 };

    public override IEnumerable<bool> Setup()
    {
        S.Sound(77);
        foreach (var wait in CastFlash(FlashColor))
        {
            yield return wait;
        }

        S.ClearSlots();
        foreach (var wait in LoadTileset(Tileset))
        {
            yield return wait;
        }

        var colours = ImmutableArray.CreateBuilder<PaletteOverride>(3);
        for (var colour = 0; colour < 3; colour++)
        {
            // The 0xEEE mask clears the lowest bit of each of the three colour nibbles.
            colours.Add(new PaletteOverride(2, SpellTileset.PaletteIndexes[colour], new MdColor((ushort)(S.Tables.U16(Palettes, _palette + (2 * colour)) & 0xEEE))));
        }

        S.PaletteWrites = colours.ToImmutable();

        if (!S.Mirrored)
        {
            _baseX = 0x40;
            _baseY = 0x20;
        }
        else
        {
            _baseX = 0xA8;
            _baseY = 0x30;
        }

        // Initial delays of 1, Random(4)+6, Random(4)+12 and Random(4)+18 stagger the first
        // builds.
        S.SetWord(S.Allocate(1), 2, 1);
        S.SetWord(S.Allocate(1), 2, S.Random(4) + 6);
        S.SetWord(S.Allocate(1), 2, S.Random(4) + 12);
        S.SetWord(S.Allocate(1), 2, S.Random(4) + 18);
        S.Countdown = -1;
        S.State = 1;
        S.Toggle = Clouds;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        for (var cloud = 0; cloud < Clouds; cloud++)
        {
            var slot = cloud;
            var sprite = 38 + cloud;
            if (S.Word(slot, 0) == 0)
            {
                continue;
            }

            S.AddWord(slot, 0, 1);
            S.AddWord(slot, 2, -1);
            if (S.Word(slot, 2) != 0)
            {
                continue;
            }

            // Word 1 is the phase. It wraps after 5 (Clouds + 2 = 6) back to 0, the hidden phase;
            // for example, phase 5 becomes 0 and the cloud hides for Random(8)+5 updates.
            var frameIndex = S.Word(slot, 1) + 1;
            if (frameIndex >= Clouds + 2)
            {
                frameIndex = 0;
            }

            S.SetWord(slot, 1, frameIndex);
            if (frameIndex == 0)
            {
                S.Hide(sprite);
                S.SetX(sprite, 1);
                S.SetWord(slot, 2, S.Random(8) + 5);
                continue;
            }

            S.SetWord(slot, 2, 5);
            if (frameIndex == 1)
            {
                S.ConstructComplex(Cloud, 0, 1, sprite, S.Random(0x20) + _baseX, S.Random(0x20) + _baseY);
            }
            else
            {
                // Phases 2 to 5 read entries 0 to 3 of the frame table; phase 3, for example,
                // reads byte offset 2.
                S.SetTile(sprite, S.Tables.U16(Frames, 2 * (frameIndex - 2)) + 0x520 + PaletteAndPriority);
            }
        }

        if (S.Countdown == 0)
        {
            S.Toggle = 0;
        }
    }
}
