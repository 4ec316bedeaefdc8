/*
 * Plays the Apollo summon in two parts. Setup is a generator that yields between frames while it
 * slides the invocation picture, swaps pages, loads the tileset and blinks the disc; Update then
 * runs once per frame. Slot 0 drives the disc on sprite 38, and slots 1 to 20 drive spirits on
 * sprites 39 to 58. A spirit that reaches age 3 allocates the next one. Word 0 of every slot is
 * both its active flag (zero means idle) and its age in updates.
 */
using System.Collections.Generic;

namespace SF2.Core.Data.Graphics;

// Apollo's invocation keeps the disc slot active for the whole spell, while spirit slots keep spawning
// one another until the counter expires.
public sealed class ApolloAnimation : SummonAnimation
{
    private const string Discs = "apollo.discs";
    private const string Spirits = "apollo.spirits";
    private const string SpiritTiles = "apollo.tiles";
    private const string Pulse = "apollo.pulse";
    private const int TilesetApollo = 19;
    private const int SpiritObjects = 20;
    private const int DiscSprite = 38;
    private const int SpiritSprite = 39;

    public ApolloAnimation(SpellStage stage) : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        // Apollo: the invocation pages are laid out up front. The persistent disc slot and the first
        // spirit slot stay active while DoSpell's later waits run.
        S.ClearSlots();
        S.SetInvocationPage(false);
        foreach (var wait in LoadInvocation(3))
        {
            yield return wait;
        }

        S.Sound(118);
        // The invocation picture slides down eight pixels a frame.
        for (var i = 0; i < 22; i++)
        {
            for (var sprite = 0; sprite < 16; sprite++)
            {
                S.AddInvocationY(sprite, 8);
            }

            yield return true;
        }

        foreach (var wait in LoadInvocationFrame(1))
        {
            yield return wait;
        }

        foreach (var wait in Wait(30))
        {
            yield return wait;
        }

        S.ToggleInvocationPage();
        S.RefreshInvocationTiles();
        foreach (var wait in LoadInvocationFrame(2))
        {
            yield return wait;
        }

        foreach (var wait in LoadInvocationTileset(TilesetApollo))
        {
            yield return wait;
        }

        S.Construct(S.Tables.Piece(Discs, 0), DiscSprite);
        yield return true;

        // The disc appears with its own sound and blinks before the slots are armed.
        S.Sound(116);
        var discY = S.Y(DiscSprite);
        // The loop count reuses SpiritObjects. Even passes put the disc at Y 1 and odd passes at
        // its saved Y, so the last pass (i = 19) leaves it at the saved Y.
        for (var i = 0; i < SpiritObjects; i++)
        {
            S.SetY(DiscSprite, i % 2 == 0 ? 1 : discY);
            yield return true;
        }

        // The code addresses the first allocation as slot 0 (the disc) and the second as slot 1
        // (the first spirit). Setting word 2 to 2 makes the disc's first page flip land on the
        // second Update.
        S.Allocate(1);
        S.SetWord(0, 2, 2);
        S.Allocate(1);
        Arm(2);
        StorePalette(SpellTint.Apollo);
    }

    public override void Update()
    {
        Disc();
        for (var slot = 0; slot < SpiritObjects; slot++)
        {
            Spirit(1 + slot, SpiritSprite + slot);
        }

        S.Pulse(Pulse);
    }

    private void Disc()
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

        // Word 2 counts down and is reloaded with 6 on each flip. The disc is shown only while it
        // reads 2 or 1, so it is visible for two updates out of every six.
        S.AddWord(0, 2, -1);
        if (S.Word(0, 2) == 0)
        {
            S.SetWord(0, 2, 6);
            S.ToggleInvocationPage();
            S.RefreshInvocationTiles();
            // Bit 0 of word 1 alternates the piece: piece 1 is built after a clear bit and piece 0
            // after a set one. Word 3 keeps the new piece's Y for the visible updates.
            var page = (S.Word(0, 1) & 1) != 0;
            S.SetWord(0, 1, S.Word(0, 1) ^ 1);
            S.Construct(S.Tables.Piece(Discs, page ? 0 : 1), DiscSprite);
            S.SetWord(0, 3, S.Y(DiscSprite));
        }

        if (S.Word(0, 2) < 3)
        {
            S.SetY(DiscSprite, S.Word(0, 3));
        }
        else
        {
            S.Hide(DiscSprite);
        }
    }

    private void Spirit(int slot, int sprite)
    {
        if (S.Word(slot, 0) == 0)
        {
            return;
        }

        S.AddWord(slot, 0, 1);
        if (S.Byte(slot, 6) != 0)
        {
            S.AddX(sprite, -1);
        }

        var state = S.Word(slot, 1);
        if (state == 0)
        {
            // Bit 0 of the random value picks both the flip and the spirit piece. The bits in mask
            // 24 go to byte 7 and, shifted into tile bits 11 and 12, stay on every later tile of
            // this spirit. Flipped spirits drift one pixel left on every update.
            var random = S.Random(32);
            var flip = random & 1;
            S.SetByte(slot, 6, flip);
            S.SetByte(slot, 7, random & 24);
            S.Construct(S.Tables.Piece(Spirits, flip), sprite);
            S.SetTile(sprite, S.Tile(sprite) | ((random & 24) << 8));
            if (flip != 0)
            {
                S.Sound(116);
            }

            S.AddX(sprite, S.Random(0x80));
            S.AddY(sprite, S.Random(0xA0));
            S.SetWord(slot, 1, 1);
            S.SetWord(slot, 2, 3);
        }
        else if (S.Word(slot, 0) == 3)
        {
            // At age 3 a spirit skips its animation step and allocates another spirit. It does not
            // allocate if the countdown has ended or if Toggle, which counts live spirits here, is
            // already 21.
            if (S.Countdown == 0 || S.Toggle >= 21)
            {
                return;
            }

            S.Allocate(1);
            S.Toggle++;
        }
        else
        {
            S.AddWord(slot, 2, -1);
            if (S.Word(slot, 2) != 0)
            {
                return;
            }

            S.SetWord(slot, 2, 3);
            // States 1 to 3 last three updates each and read tile entry state − 1. Flipped spirits
            // read three entries further on, so a flipped spirit in state 2 reads byte offset 8.
            if (state < 4)
            {
                var tile = S.Tables.U16(SpiritTiles, 2 * (state - 1 + (S.Byte(slot, 6) != 0 ? 3 : 0)));
                S.SetTile(sprite, tile | 0x4000 | 0x8000 | (S.Byte(slot, 7) << 8));
                S.SetWord(slot, 1, state + 1);
            }
            else
            {
                S.SetWord(slot, 0, 0);
                S.SetWord(slot, 2, 0);
                S.SetWord(slot, 3, 0);
                S.Hide(sprite);
                S.SetX(sprite, 1);
                S.Toggle--;
            }
        }
    }
}
