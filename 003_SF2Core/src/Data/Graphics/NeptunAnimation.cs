/*
 * Plays the Neptun summon. Setup alternates two wave layouts, shows and lifts the god, and then
 * arms slot 0 for rain and slots 1 to 3 for sizzles. Update redraws every rain streak on every
 * third update and steps each sizzle through a loop: a random pause, a three-stage tile animation
 * and a hold. Toggle is cleared once the countdown reads zero.
 */
using System.Collections.Generic;

namespace SF2.Core.Data.Graphics;

// Neptun's invocation alternates two wave layouts in place, then the god rises and the rain streaks and
// sizzle objects run until the counter expires.
public sealed class NeptunAnimation : SummonAnimation
{
    private const string God = "neptun.god";
    private const string Sizzle = "neptun.sizzle";
    private const string RainTable = "neptun.rain";
    private const string Blocks = "neptun.blocks";
    private const int TilesetNeptun = 14;
    private const int RainObject = 0;
    private const int SizzleObjects = 3;
    private const int GodSprite = 38;
    private const int SizzleSprite = 60;
    private const int RainFirstSprite = 1;
    private const int RainFirstStreaks = 8;
    private const int RainSpellStreaks = 11;

    public NeptunAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        // Neptun: both invocation pages drawn up front. The persistent rain slot and the three
        // staggered sizzle slots are active through the whole spell.
        S.ClearSlots();
        S.SetInvocationPage(false);
        foreach (var wait in LoadInvocation(2))
        {
            yield return wait;
        }

        foreach (var wait in LoadInvocationFrame(1))
        {
            yield return wait;
        }

        // The two wave layouts alternate; the second one is held a little shorter each time.
        S.Sound(108);
        S.SetInvocationPage(true);
        var visible = true;
        var pause = 9;
        // Even passes show the first layout for one frame. Odd passes show the second for a pause
        // that shrinks from 8 to 1 and then stays at 1, so the ten odd passes wait 8, 7, 6, 5, 4,
        // 3, 2, 1, 1 and 1 frames.
        for (var i = 0; i < 21; i++)
        {
            if (visible)
            {
                S.PlaceInvocation(S.Tables.U16(Blocks, 0), S.Tables.U16(Blocks, 2));
                yield return true;
            }
            else
            {
                S.PlaceInvocation(S.Tables.U16(Blocks, 6), S.Tables.U16(Blocks, 8));
                pause = pause == 1 ? 1 : pause - 1;
                foreach (var wait in Wait(pause))
                {
                    yield return wait;
                }
            }

            visible = !visible;
        }

        // The god appears, holds for 25 frames, then rises while its tiles alternate.
        foreach (var wait in LoadInvocationTileset(TilesetNeptun))
        {
            yield return wait;
        }

        S.Construct(S.Tables.Piece(God, 0), GodSprite);

        foreach (var wait in Wait(25))
        {
            yield return wait;
        }

        S.SetInvocationPage(false);
        S.RefreshInvocationTiles();

        S.Sound(110);
        // Seventeen frames lift the god 85 pixels. On odd passes the tile alternates, with 0xC78C
        // at i = 1, 0xC786 at i = 3 and so on.
        for (var i = 0; i < 17; i++)
        {
            S.AddY(GodSprite, -5);
            if (i % 2 == 1)
            {
                S.SetTile(GodSprite, (i / 2 & 1) == 0 ? 0xC78C : 0xC786);
            }

            yield return true;
        }

        foreach (var wait in LoadTileset(TilesetNeptun))
        {
            yield return wait;
        }

        S.Allocate(1);
        // Byte 4 of slot 0 is the rain delay; 1 makes the first redraw happen on the first update.
        // Sizzle delays of 2, 5 and 8 stagger the sizzles.
        S.SetByte(0, 4, 1);
        for (var streak = 0; streak < 3; streak++)
        {
            S.Allocate(1);
            S.SetWord(1 + streak, 2, streak switch { 0 => 2, 1 => 5, _ => 8 });
        }

        // These 22 sprites, starting at the god's own sprite, are the ones the second group of
        // rain streaks draws on.
        for (var i = 0; i < 22; i++)
        {
            S.SetValue(GodSprite + i, 1);
        }

        foreach (var wait in Wait(20))
        {
            yield return wait;
        }

        Arm(4);
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        RainStreaks();
        for (var slot = 0; slot < SizzleObjects; slot++)
        {
            SizzleObject(1 + slot, SizzleSprite + slot);
        }

        if (S.Countdown == 0)
        {
            S.Toggle = 0;
        }
    }

    private void RainStreaks()
    {
        if (S.Word(0, 0) == 0)
        {
            return;
        }

        S.AddWord(0, 0, 1);
        if (S.Word(0, 0) == 40)
        {
            S.ReactionHold = false;
        }

        // The delay counts down as an 8-bit value and is reloaded with 3 at zero, so after the
        // first redraw the streaks are redrawn every third update.
        var delay = (S.Byte(0, 4) - 1) & 0xFF;
        S.SetByte(0, 4, delay);
        if (delay != 0)
        {
            return;
        }

        S.SetByte(0, 4, 3);
        // The first 8 streak pairs use sprites 1 to 16 and table entries 0 to 7. The other 11
        // pairs use sprites 38 to 59 and entries 8 to 18.
        Streaks(RainFirstSprite, RainFirstStreaks, 0);
        Streaks(GodSprite, RainSpellStreaks, RainFirstStreaks);
    }

    private void Streaks(int firstSprite, int count, int firstEntry)
    {
        for (var streak = 0; streak < count; streak++)
        {
            var x = S.Tables.U16(RainTable, 2 * (firstEntry + streak));
            // Each streak is a pair at the table X. The top sprite has size 7 and a random Y
            // starting at 152, and the lower sprite has size 5 and sits 32 pixels below it.
            var y = S.Random(112) + 152;
            var top = firstSprite + (2 * streak);
            S.SetY(top, y);
            S.SetSize(top, 7);
            S.SetTile(top, 0xC532);
            S.SetX(top, x);
            S.SetY(top + 1, y + 32);
            S.SetSize(top + 1, 5);
            S.SetTile(top + 1, 0xC53A);
            S.SetX(top + 1, x);
        }
    }

    private void SizzleObject(int slot, int sprite)
    {
        if (S.Word(slot, 0) == 0)
        {
            return;
        }

        S.AddWord(slot, 0, 1);
        var state = S.Word(slot, 1);
        // State 0 waits out word 2, then builds the sizzle at a random X offset and plays a sound.
        // States 1 and 2 each add 4 to the tile after 5 updates, and the step from state 2 loads a
        // 12-update hold for state 3.
        if (state == 0)
        {
            S.AddWord(slot, 2, -1);
            if (S.Word(slot, 2) != 0)
            {
                return;
            }

            S.Construct(S.Tables.Piece(Sizzle, 0), sprite);
            S.AddX(sprite, S.Random(0x100));
            S.SetWord(slot, 1, 1);
            S.SetWord(slot, 2, 5);
            S.Sound(115);
        }
        else if (state < 3)
        {
            S.AddWord(slot, 2, -1);
            if (S.Word(slot, 2) != 0)
            {
                return;
            }

            S.AddTile(sprite, 4);
            S.SetWord(slot, 1, state + 1);
            S.SetWord(slot, 2, state < 2 ? 5 : 12);
        }
        else
        {
            S.AddWord(slot, 2, -1);
            // When the hold ends, the object returns to state 0 with a pause of Random(8)+4.
            // During the hold, bit 0 of byte 5 sets its Y to 0x100 or 1.
            if (S.Word(slot, 2) == 0)
            {
                S.SetWord(slot, 1, 0);
                S.SetWord(slot, 2, S.Random(8) + 4);
            }
            else
            {
                S.SetY(sprite, (S.Byte(slot, 5) & 1) == 0 ? 0x100 : 1);
            }
        }
    }
}
