/*
 * Drives the prism laser spell sprites as a per-frame state machine kept in slot words. Setup
 * yields while the tileset loads, then seeds a control slot and five charge slots, and Update is
 * called once per tick afterwards. In the control slot, word 1 is the state, word 2 a countdown
 * and word 3 the beam or endcap phase. Small charge sprites fly inward and respawn until the beam
 * starts. The beam is then laid segment by segment, held and capped, and is fired again whenever
 * the actor switch state is set to 3.
 */
using System.Collections.Generic;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Runs kPrismLaserScript (and its kPrismFlowerLaserScript variant), driving
/// the sprites kLoadEnemySpellTiles hands it.
/// </summary>
public sealed class PrismLaserAnimation : BeamAnimation
{
    // The charge velocities table.
    private const string Sphere = "prism.sphere";

    /// <summary>
    /// The tileset number passed to LoadTileset in Setup.
    /// </summary>
    private const int Tileset = 8;

    // kPrismLaserScript: five charge sprites converge inward.
    private const int ChargeObjects = 5;

    // The first sprite kLoadEnemySpellTiles claims.
    private const int FirstSprite = 38;

    // kPrismFlowerAlternateAnimationID.
    private const int PrismFlowerSprite = 49;

    /// <summary>
    /// States up to InFromWhite keep spawning charge sprites, and OutToWhite waits for them to
    /// drain.
    /// </summary>
    private const int InFromWhite = 3;
    private const int OutToWhite = 4;

    /// <summary>
    /// Flipped on every Charge call so the center sprite is shown only on alternate ticks.
    /// </summary>
    private bool _chargeBit;
    /// <summary>
    /// Set on entering state 4, so charge sprites that finish after that are retired instead of
    /// respawned.
    /// </summary>
    private bool _beamStarted;

    /// <param name="stage">Injected randomness and state (no globals).</param>
    public PrismLaserAnimation(SpellStage stage)
        : base(stage)
    {
    }

    public override IEnumerable<bool> Setup()
    {
        S.ClearSlots();
        foreach (bool waiting in LoadTileset(Tileset))
        {
            yield return waiting;
        }

        // kPrismLaserScript InitScript: the control slot.
        int flash = S.Allocate(1);
        // The prismflower variant starts in state 0 with a 40-tick delay before its charge phase,
        // while the plain laser jumps straight to state 5, the beam.
        if (S.EnemySprite == PrismFlowerSprite)
        {
            S.SetWord(flash, 2, 40); // SlotDelay for the prismflower variant
        }
        else
        {
            S.SetWord(flash, 1, 5);  // SlotState
        }

        // One slot per charge sprite, each with its own stagger delay.
        for (int part = 1; part <= ChargeObjects; part++)
        {
            // Update and Charge read these as blocks 1 to 5, behind the control slot at block 0.
            // The wait is seeded with 1 to 16.
            int slot = S.Allocate(1);
            S.SetWord(slot, 1, S.Random.Invoke(16) + 1);
        }

        S.Construct(S.Tables.Piece(Sphere, 0), FirstSprite);
        // Sets value 2 on the sixteen sprites from 38 to 53.
        for (int i = 0; i < 16; i++)
        {
            S.SetValue(FirstSprite + i, 2);
        }

        Arm(1, false);
        S.ActorSwitchState = 1;
        StorePalette(SpellTint.Dark);
    }

    public override void Update()
    {
        // A zero timer in the control slot leaves the whole animation frozen.
        if (S.Word(0, 0) == 0)
        {
            return;
        }

        S.AddWord(0, 0, 1); // SlotTimer
        int state = S.Word(0, 1); // SlotState

        if (state <= InFromWhite)
        {
            S.AddWord(0, 2, -1); // SlotDelay
            if (S.Word(0, 2) == 0)
            {
                state++;
                S.SetWord(0, 1, state);

                // Three delay expiries each advance the center sprite 16 tiles and reload 40
                // ticks. The fourth expiry only reaches OutToWhite. From state 0 that happens
                // after 160 ticks.
                if (state < OutToWhite)
                {
                    S.AddTile(FirstSprite, 16);
                    S.SetWord(0, 2, 40);
                }
            }

            Charge();
        }
        else if (state == OutToWhite)
        {
            // Charge counts a sprite that finishes on this tick and then subtracts it, so 0 means
            // every charge slot is idle.
            _beamStarted = true;
            if (Charge() != 0)
            {
                return;
            }

            S.SetY(FirstSprite, 212);
            S.SetWord(0, 1, 5);
        }
        else if (state == 5)
        {
            // Phase 0 is the first tick of the beam, because Beam advances word 3 on every call.
            if (S.Word(0, 3) == 0) // the first tick of the beam
            {
                S.SetTile(FirstSprite, SpellTile(68) | PaletteAndPriority);
                S.Sound(108);
                S.FadeRequest = (4, 15);
            }

            Beam(216, 39);
            // Eight Beam calls lay sprites 39 to 46 at x 216, 248, up to 440, after which a
            // 30-tick blank hold follows.
            if (S.Word(0, 3) >= 8)
            {
                S.SetWord(0, 1, 6);
                S.SetWord(0, 2, 30);
                S.FadeRequest = (3, 15);
            }
        }
        else if (state == 6) // kPrismLaserScript’s blank hold
        {
            S.AddWord(0, 2, -1);
            if (S.Word(0, 2) != 0)
            {
                return;
            }

            // Resets the phase so Endcap starts again from FirstSprite.
            S.SetWord(0, 1, 7);
            S.SetWord(0, 3, 0);
        }
        else if (state == 7)
        {
            Endcap();
            // Nine Endcap steps mirror sprites 38 to 46 and hide 38 to 45. Clearing the actor
            // switch state then hands control to whatever sets it to 3.
            if (S.Word(0, 3) < 9)
            {
                return;
            }

            S.SetWord(0, 1, 8);
            S.ActorSwitchState = 0;
        }
        else if (state == 8) // kPrismLaserScript’s short hold
        {
            // State 8 idles until the switch state reads 3, then fires a second beam from x 128 on
            // sprites 38 to 46.
            if (S.ActorSwitchState == 3)
            {
                S.ActorSwitchState = 1;
                S.SetWord(0, 1, 9);
                S.SetWord(0, 3, 0);
            }
        }
        else if (state == 9)
        {
            if (S.Word(0, 3) == 0)
            {
                S.Sound(108);
            }

            Beam(128, FirstSprite);
            if (S.Word(0, 3) >= 9)
            {
                S.SetWord(0, 1, 10);
                S.SetWord(0, 3, 0);
            }
        }
        else
        {
            Endcap();
            if (S.Word(0, 3) >= 9)
            {
                S.ActorSwitchState = 0;
                // The phase is left at 9, so state 7 runs one more Endcap step on its next tick
                // and moves straight to state 8.
                S.SetWord(0, 1, 7);
            }
        }

        // Uses the state read at the top of this tick, not any state set during it.
        if (state >= 8 && S.Countdown == 0)
        {
            S.Toggle = 0;
        }
    }

    /// <returns>Charge sprites still moving.</returns>
    private int Charge()
    {
        // The center sprite blinks every other frame.
        bool bit = _chargeBit;
        _chargeBit = !_chargeBit;
        if (bit)
        {
            S.Hide(FirstSprite);
        }
        else
        {
            S.SetY(FirstSprite, 212);
        }

        int moving = 0;
        for (int part = 1; part <= ChargeObjects; part++)
        {
            int block = part;
            int sprite = FirstSprite + part;
            if (S.Word(block, 0) == 0) // SlotTimer: idle
            {
                continue;
            }

            moving++;
            // A timer of 2 or more means charging. The sprite moves on timers 3 to 17, which is 15
            // steps, and on reaching 18 it is hidden.
            if (S.Word(block, 0) >= 2) // SlotTimer: charging inward
            {
                int timer = S.Word(block, 0) + 1;
                S.SetWord(block, 0, timer);
                if (timer < 18)
                {
                    S.AddX(sprite, S.Step(block, 4, S.SignedWord(block, 2))); // SlotXAccumulator
                    S.AddY(sprite, S.Step(block, 5, S.SignedWord(block, 3))); // SlotYAccumulator
                }
                else
                {
                    S.Hide(sprite);
                    S.SetSize(sprite, 0); // kSpriteSmall
                    S.SetTile(sprite, 0);
                    S.SetX(sprite, 1);
                    if (!_beamStarted)
                    {
                        // Respawn until the beam starts.
                        S.SetWord(block, 0, 1);
                        S.SetWord(block, 1, S.Random.Invoke(4) + 1);
                        S.Sound(103);
                    }
                    else
                    {
                        S.SetWord(block, 0, 0);
                        S.SetWord(block, 1, 0);
                        moving--;
                    }
                }
            }
            else
            {
                // A timer of 1 means waiting. The sprite spawns when the wait reaches zero.
                S.AddWord(block, 1, -1); // SlotWait
                if (S.Word(block, 1) != 0)
                {
                    continue;
                }

                // Spawns at a random y from 200 to 255 and x from 212 to 231, with one of tiles
                // 0x520 to 0x522.
                int y = S.Random.Invoke(56) + 200;
                S.SetY(sprite, y);
                S.SetSize(sprite, 0); // kSpriteSmall
                S.SetTile(sprite, S.Random.Invoke(3) + 0x520 | PaletteAndPriority);
                int x = S.Random.Invoke(20) + 212;
                S.SetX(sprite, x);
                // Each velocity is the negated distance from 192 or 228, shifted left by four. For
                // x 212 that gives -320, and for y 200 it gives 448.
                S.SetWord(block, 2, -(x - 192) << 4); // SlotXVelocity
                S.SetWord(block, 3, -(y - 228) << 4); // SlotYVelocity
                S.SetWord(block, 4, 0);
                S.SetWord(block, 5, 0);
                S.SetWord(block, 0, 2); // SlotTimer: start charging
            }
        }

        return moving;
    }

    /// <summary>
    /// Lays the next 32×32 beam segment and turns the previous one into a
    /// body segment (kDisplayPrismLaserLoop).
    /// </summary>
    private void Beam(int start, int firstSprite)
    {
        int phase = S.Word(0, 3);
        if (phase != 0)
        {
            // The previous segment becomes a body tile. For start 216 at phase 2, sprite first+1
            // sits at x 248 and first+2 at x 280.
            Segment(firstSprite + phase - 1, start + 32 * (phase - 1), 212, Size4x4, SpellTile(84) | PaletteAndPriority);
        }

        Segment(firstSprite + phase, start + 32 * phase, 212, Size4x4, SpellTile(100) | PaletteAndPriority);
        S.SetWord(0, 3, phase + 1);
    }

    /// <summary>
    /// Hides the previous segment and mirrors the next one
    /// (kPrismLaserEndcapLoop).
    /// </summary>
    private void Endcap()
    {
        int phase = S.Word(0, 3);
        if (phase != 0)
        {
            int flipped = FirstSprite + phase - 1;
            S.Hide(flipped);
            S.SetSize(flipped, 0); // kSpriteSmall
            S.SetTile(flipped, 0);
            S.SetX(flipped, 1);
        }

        // Each step mirrors the next segment while the line above hides the one before it.
        S.SetTile(FirstSprite + phase, SpellTile(100) | MirrorBit | PaletteAndPriority);
        S.SetWord(0, 3, phase + 1);
    }
}
