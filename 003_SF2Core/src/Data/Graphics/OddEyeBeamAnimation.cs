/*
 * Plays the Odd-eye beam as a state machine kept in slot 0: byte 2 is the state and byte 3 a tick
 * timer, word 2 counts segments and word 3 holds a Y for flicker. The beam grows six segments,
 * holds for 30 ticks, erases them, then waits in state 4. From there it ends when Countdown is
 * zero, or rearms when ActorSwitchState becomes 3. Setup picks one 14-byte entry for the side
 * being drawn.
 */
namespace SF2.Core.Data.Graphics;

/// <summary>
/// Odd-eye beam: grows a horizontal beam segment by segment, holds it, erases
/// it one segment at a time, and re-arms itself when triggered again.
/// </summary>
public sealed class OddEyeBeamAnimation : BeamAnimation
{
    private const string Entries = "oddeye.entries";
    private const int Tileset = 21;
    private const int FirstSprite = 38;
    private const int EntryLength = 14;

    private int _x;
    private int _y;
    private int _mirrorField;

    public OddEyeBeamAnimation(SpellStage stage) : base(stage) { }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (var wait in LoadTileset(Tileset)) yield return wait;

        int entry = S.Mirrored ? 1 : 0;
        // Entry layout: X at +0, Y at +2, a mirror field at +4 that is OR-ed into tiles and also
        // flips the growth direction, and the first piece at +6.
        _x = S.Tables.U16(Entries, entry * EntryLength);
        _y = S.Tables.U16(Entries, entry * EntryLength + 2);
        _mirrorField = S.Tables.U16(Entries, entry * EntryLength + 4);
        S.Construct(S.Tables.PieceAt(Entries, entry * EntryLength + 6), FirstSprite);

        int slot = S.Allocate(1);
        // Unmirrored starts in state 0 with a 56-tick (0x38) timer; mirrored starts in state 1
        // with a 2-tick timer.
        S.SetWord(slot, 1, S.Mirrored ? 0x0102 : 0x0038);
        for (int i = 0; i < 8; i++) S.SetValue(FirstSprite + i, 2);

        Arm(1, true);
        S.ActorSwitchState = 1;
        StorePalette(SpellTint.None);
    }

    public override void Update()
    {
        if (S.Word(0, 0) == 0) return;
        S.AddWord(0, 0, 1);

        switch (S.Byte(0, 2))
        {
            case 0:
                // State 0 swaps the sprite's Y with word 3 every frame, so it flickers between two
                // heights until the timer runs out.
                int soFar = S.Y(FirstSprite);
                int stored = S.Word(0, 3);
                S.SetWord(0, 3, soFar);
                S.SetY(FirstSprite, stored);
                if (!Elapsed(2)) return;
                S.SetByte(0, 2, 1);
                S.SetByte(0, 3, 2);
                return;

            case 1:
            {
                // Every 2 ticks, step 0 draws the head with tile 5 and steps 1 to 5 call Grow;
                // after step 5 there are six segments, so the beam moves to the 30-tick hold.
                if (!Elapsed(2)) return;
                int step = S.Word(0, 2);
                if (step == 0)
                {
                    Segment(FirstSprite, _x, _y, 12, SpellTile(5) | PaletteAndPriority | _mirrorField);
                    S.SetWord(0, 2, 1);
                }
                else
                {
                    Grow(step);
                    if (step + 1 < 6) return;
                    S.SetByte(0, 2, 2);
                    S.SetByte(0, 3, 30);
                    S.ReactionHold = false;
                }
                return;
            }

            case 2:
                // The hold timer was set to 30, so this waits 30 ticks before erasing starts.
                if (!Elapsed(2)) return;
                S.SetByte(0, 2, 3);
                S.SetByte(0, 3, 2);
                S.SetWord(0, 2, 0);
                return;

            case 3:
                if (!Elapsed(2)) return;
                // One segment vanishes every 2 ticks, from sprite 38 up to 43.
                S.Hide(FirstSprite + S.Word(0, 2));
                S.AddWord(0, 2, 1);
                if (S.Word(0, 2) < 6) return;
                S.SetByte(0, 2, 4);
                S.ActorSwitchState = 0;
                return;

            default:
                if (S.Countdown == 0)
                    S.Toggle = 0;
                else if (S.ActorSwitchState == 3)
                {
                    // Rearming resets to state 1 with a 2-tick timer and a segment count of 0, so
                    // the beam grows again without the state 0 flicker.
                    S.ReactionHold = true;
                    S.ActorSwitchState = 1;
                    S.SetWord(0, 1, 0x0102);
                    S.SetWord(0, 2, 0);
                }
                return;
        }
    }

    /// <summary>
    /// Counts byte 3 down in 8 bits and returns true, after reloading it, only on the tick it
    /// reaches zero; a timer of 0 wraps to 255.
    /// </summary>
    private bool Elapsed(int reload)
    {
        int delay = (S.Byte(0, 3) - 1) & 0xFF;
        S.SetByte(0, 3, delay);
        if (delay != 0) return false;
        S.SetByte(0, 3, reload);
        return true;
    }

    private void Grow(int count)
    {
        int step = _mirrorField != 0 ? -32 : 32;
        // The previous segment's tile is moved back by 4 once there are at least two segments,
        // except for the head at sprite 38.
        if (count >= 2) S.AddTile(FirstSprite + count - 1, -4);
        // Each new segment lies 32 pixels further out, to the left when the mirror field is
        // nonzero.
        Segment(FirstSprite + count, count * step + _x, _y, 12,
                SpellTile(13) | PaletteAndPriority | _mirrorField);
        S.SetWord(0, 2, count + 1);
    }
}
