namespace SF2.Core.Data.Graphics;

using System.Collections.Immutable;

// The summoning spells: an invocation picture over the caster's still, shared by
// Dao, Atlas, Neptune and Apollo.
public abstract class SummonAnimation : SpellAnimation
{
    // The colour of the cast flash that opens an invocation.
    protected const int InvocationFlashColor = 0xcce;
    protected const int SummonDao = 0, SummonAtlas = 1, SummonNeptune = 2, SummonApollo = 3;

    protected SummonAnimation(SpellStage stage) : base(stage) { }

    // The cast flash, the invocation and its first frame, then a short wait before
    // the page turns.
    protected IEnumerable<bool> LoadInvocation(int index)
    {
        foreach (var step in CastFlash(InvocationFlashColor)) yield return step;
        // This comes after the flash and starts from the first page, so frame 0 below is stored
        // for that page.
        S.BeginInvocation(index);
        yield return true;
        foreach (var step in LoadInvocationFrame(0)) yield return step;
        foreach (var step in Wait(8)) yield return step;
        // The page turns, then the grid is placed again so its tiles come from the new page.
        // Without the placement, the old page's tiles stay.
        S.ToggleInvocationPage();
        S.PlaceInvocation(S.Invocation!.X, S.Invocation.Y);
    }

    protected IEnumerable<bool> LoadInvocationFrame(int frame)
    {
        S.LoadInvocationFrame(frame);
        foreach (var step in Wait(4)) yield return step;
    }

    protected void Arm(int toggle)
    {
        // A countdown of -1 is nonzero, so Dao's update keeps spawning rocks; a countdown of 0
        // would stop it.
        S.Countdown = -1;
        S.State = 1;
        S.Toggle = toggle;
        S.ReactionHold = true;
    }
}

// Dao: the invocation pages through frames 1..7, then rocks are thrown up from
// below the field and vanish past its top.
public sealed class DaoAnimation : SummonAnimation
{
    private const string Rocks = "dao.rocks", Pulse = "dao.pulse";
    private const int TilesetDao = 3, RockObjects = 16, FirstSprite = SpellStage.FirstSprite;

    // Frames until the reaction hold is released.
    private int _reactionHold = 90;

    public DaoAnimation(SpellStage stage) : base(stage) { }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        S.SetInvocationPage(false);
        foreach (var step in LoadInvocation(0)) yield return step;
        for (var frame = 1; frame <= 7; frame++)
        {
            switch (frame)
            {
                case 1: case 2: case 3: case 4: case 5: case 7: yield return true; break;
                case 6:
                    // the cast effect and the wait
                    S.Sound(0x76);
                    foreach (var step in Wait(20)) yield return step;
                    break;
            }
            foreach (var step in LoadInvocationFrame(frame)) yield return step;
            S.ToggleInvocationPage();
            // The tiles are re-read after each turn so they match the page now showing.
            S.RefreshInvocationTiles();       // 498e
        }
        foreach (var step in LoadTileset(TilesetDao)) yield return step;
        // This is the first rock. Its word 0 becomes 2 on the first update, which places it.
        S.Allocate(1);
        Arm(1);
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        // The hold is released once, 90 updates in; the counter then runs negative and never
        // reaches zero again.
        if (--_reactionHold == 0) S.ReactionHold = false;
        for (var i = 0; i < RockObjects; i++)
        {
            var sprite = FirstSprite + i;
            // Only slots 0-15 are scanned. Slot i moves sprite 38 + i.
            if (S.Word(i, 0) == 0) continue;
            S.AddWord(i, 0, 1);
            switch (S.Word(i, 0))
            {
                case 2:
                    // The speed starts negative, so the rock rises. The 6 added each frame below
                    // slows it.
                    S.SetWord(i, 1, S.Random(768) - 1792);
                    S.Construct(S.Tables.Piece(Rocks, S.Random(3)), sprite);
                    // the word at 0x52 picks the X: 128..383
                    S.SetX(sprite, S.Random(256) + 128);
                    var top = S.Random(64) + 256;
                    S.Sound(93);
                    S.SetY(sprite, top);
                    // The low bits of the start Y mirror or flip some rocks so they do not all
                    // look alike.
                    if ((top & 1) != 0) S.SetTile(sprite, S.Tile(sprite) | 0x800);
                    if ((top & 2) != 0) S.SetTile(sprite, S.Tile(sprite) | 0x1000);
                    break;
                default:
                    // Example: a speed of -1792 with word 2 at 0 moves the rock up 7 and stores 0
                    // as the fraction.
                    S.AddY(sprite, S.Step(i, 2, S.SignedWord(i, 1)));
                    S.AddWord(i, 1, 0x6);
                    // Six frames after a rock is placed, one more is started, as long as fewer
                    // than 16 are counted in flight and the countdown is not 0.
                    if (S.Word(i, 0) == 8)
                    {
                        if (S.Toggle >= RockObjects || S.Countdown == 0) break;
                        S.Allocate(1);
                        S.Toggle++;
                    }
                    else if (S.Y(sprite) <= 0x60)
                    {
                        // out of view: record hidden, slot and toggle released
                        // together; the slot's speed and counter are left behind it
                        S.Clear(sprite);
                        S.SetWord(i, 0, 0);
                        // The toggle drops so a later rock can take this one's place in the count.
                        S.Toggle--;
                    }
                    break;
            }
        }
        S.Pulse(Pulse);
    }
}
