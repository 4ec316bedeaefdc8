using System.Collections.Immutable;
using SF2.Core.Battle.Loop;
using SF2.Core.Text;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// One frame of the battlescene, the game's actual draw commands in device form:
/// window writes, tile transfers, palette loads. Position, scroll, tile and palette
/// streams byte-identical to the original. Backgrounds 3 and 4 only ever carry the black-right backdrop
/// crop: the far backdrops are Mode 7, folded in as scroll and hide.
/// </summary>
public sealed record SceneFrame
{
    /// <summary>
    /// Backgrounds 1-4's palette level, for CGADSUB averaging with a
    /// <see cref="PaletteOverride"/>'s live CGDATA (battle contract line 653). 0-3.
    /// Init-only collection; the array itself is frozen at construct time.
    /// </summary>
    public ImmutableArray<int> PaletteLevels { get; init; } = ImmutableArray.Create(0, 0, 0, 0);

    /// <summary>BG1's scroll-register value — the 16-bit ROM word at systemvariables[0x1a], which BG3 also reads for its backdrop HDMA. Shared by BG1 and BG3.</summary>
    public int BackgroundX { get; init; }

    /// <summary>BG2's scroll-register value for the frame: the BG2 backdrop HDMA's 2bpp flat-linestart table pseudo at systemvariables[0xDF] (set_BG2Scroll @ 0xB07E7C), signed once. The HDMA rewrites BG2HOFS every scanline from there.</summary>
    public int BackgroundScrollY { get; init; }

    /// <summary>
    /// Loaded enemy count and its y-offset into allyAnimations (the frame stream's own
    /// enemy-effect row, bound only by the per-combatant targetCount prose descent).
    /// Empty when no enemy effect plays; length is the enemy count. Init-only
    /// collection; the array itself is frozen at construct time.
    /// </summary>
    public ImmutableArray<int> EnemyPlaneRows { get; init; } = [];

    /// <summary>The ally trio member's assembled figure — live animation frame, figure flips at current orientation. No X/Y: the window byte typed by <c>StartAllyAnimation</c> anchors it, and the Y comes out of every update by the 256-composition.</summary>
    public FigureView? Ally { get; init; }

    /// <summary>The weapon overlay's assembled sprite, composed as the originals do: the animation frame in <c>0x593</c>, the (possibly direction-flipped) figure in <c>0x492</c>. Its window (X 0x4c, Y 0x3d, colour 0x1f from the weapon rows' <c>w.db</c> operands), the three animator switches (<c>[0x3c]=0</c>, <c>[0x3d]=4</c>, <c>[0x3e]=0x20</c>), its vram-tile stream: the frame's first row, rendered — binaryTileset widths widen lines 4-7 to the sprite's width; the graphics-data dma finds the tile where the assembled layout left it (like the enemy pool). Its own live animation data at <c>0x490</c> (the count-1 byte at +1 — the assembly op's row width and the tile wall's stride — plus +3/+4 — the weapon's OAM shape, the tile walk's own size row) requires <c>assemble_enemy_sprites</c>'s <c>is_bombitem != 1</c> as its own select; the frame stream shows weapons only past the owner charge via routine 2, which burns the 4-step window that column spans (0x8d96); launch layouts walk shape and long[0] = 0x6b00, Attack is the ladder's default, size/y/extra/flip lead the gate stream (0x8dc6-0x8ddb). Passed through untrimmed.</summary>
    public WeaponView? Weapon { get; init; }

    /// <summary>The enemy trio member's figure — live animation frame, figure flips per the enemy's left-facing bit (the component HFLIP, allyhief's bit-14 word) at the enemy's own position (the position byte at 0x438's +0). Flown enemies (byte +4 set, healer columns) composite a second figure the component's direction with bit 4 set (healer_waveEnemies: HFLIP, VFLIP only while alive). Click flips only after the death flash, forced and writing the real dead/invisible bits. The select routes through only while the enemy graphic queue is idle (healer_animateEnemy7: check_bit($31ED,5) 0x951b1-23; actions_and_status: look_for_graphicsQueue 0x95e3c); with the queue still claimed, parts 8-33 use 00 60 02 and 34-35 use 0a 68.</summary>
    public FigureView? Enemy { get; init; }

    /// <summary>
    /// Ground scroll-plane X: the battlescene plane's loop-range bytes
    /// (setPPU_groundGraphics -1/+1) plus the stage byte — null outside the check
    /// window's two ranges (battle contract lines 551-558).
    /// </summary>
    public int? GroundX { get; init; }

    /// <summary>Ground scroll-plane Y: systemvariables[0] plus 0x40, negated (battle contract lines 557-558).</summary>
    public int GroundY { get; init; }

    /// <summary>
    /// Whether the ally window plays its open animation this frame. Set ON by
    /// <c>StartAllyAnimation</c> (<c>graphics_and_interface</c> 0x8c7c) — never reset: the
    /// window's HDMA table is rewritten every frame while drawing, so it stays drawn
    /// once opened — and OFF only by the window-zero HDMA (BG3's row table entry 2 reads
    /// $319C, <c>InitializeWindows</c> @ 0xb08185) inside that same op (0x8ca8).
    /// </summary>
    public bool AllyWindow { get; init; }

    /// <summary>Whether the enemy window draws this frame — the same per-window deferred model as <see cref="AllyWindow"/>, turn-on explicit (<c>actions_and_status.asm</c> @ 0x955b) and turn-off implicit (@ 0x953f).</summary>
    public bool EnemyWindow { get; init; }

    /// <summary>
    /// The combatant index that selects the ally window's on-screen name and portrait —
    /// the same byte <c>StartAllyAnimation</c> sets the window's tile source from
    /// (<c>graphics_and_interface</c> 0x8c8f) — undrawn (null) outside such an animation.
    /// </summary>
    public int? AllyWindowCombatant { get; init; }

    /// <summary>The enemy window's combatant byte, the same selector from the two enemy-window writers (<c>actions_and_status</c> 0x9558, @ 0x956e): the healer-column write at entry 2 overrides the entry-3 write — healers occupy column 2.</summary>
    public int? EnemyWindowCombatant { get; init; }

    /// <summary>
    /// Ally window side: the battlescene render routine's two BG3 HDMA tables,
    /// window-down (<c>windowPositions_closed</c>, $08-row runs) against window-up (4×39
    /// rows) step — the side follows the <c>getComSpritesIndex == 0</c> half of the
    /// update row's remodel (battle contract lines 813-826). False outside the render.
    /// </summary>
    public bool AllyWindowLeft { get; init; }

    /// <summary>Enemy-side window close — the same table switch off <c>getComSpritesIndex ≠ 0</c> (battle contract lines 830-842).</summary>
    public bool EnemyWindowLeft { get; init; }

    /// <summary>
    /// The ally trio member idles now: the loader's blink/bob gate byte. 0 through the
    /// opening order's settle (battle contract lines 776-784) and false outside the
    /// render; 1 once the stream goes pure.
    /// </summary>
    public bool AllyIdle { get; init; }

    /// <summary>The enemy trio member idles now, the same gate (battle contract lines 871-881) — held closed while an attack animation drives the sprite, live updates reopen the bit- per-enemy.</summary>
    public bool EnemyIdle { get; init; }

    /// <summary>
    /// The ally status window's value byte — (HP*100)>>8, clamped 0x63 (battle contract
    /// line 1222); 0 outside an update-status op. The window's OAM tiles hold the
    /// hundreds/tens/ones decimal digits for allyHp, moveObject flooring the
    /// <see cref="AllyMp"/> pixel positions by 8.
    /// </summary>
    public int AllyHp { get; init; }

    /// <summary>The ally status window's MP byte (line 1225): 0 outside an update-status op, 9 at MP 0 (<see cref="EnemyHp"/>'s widen cycle otherwise), else 4 at MP³+99 (MP² at ≤3, MP otherwise). Gathered into the window's three tail tiles.</summary>
    public int AllyMp { get; init; }

    /// <summary>The enemy status window's three-digit HP spell (line 1242): 0 outside an update-status op, 9 at HP 0, between 0-3 digits otherwise. Tiles 4-6 hold the hundreds/tens/ones decimal digits for anotherEnemyHp, moveObject pairing like the ally one.</summary>
    public int EnemyHp { get; init; }

    /// <summary>The enemy status window's MP byte (line 1243), the same gather into tiles 7-9 against anotherEnemyMP.</summary>
    public int EnemyMp { get; init; }

    /// <summary>
    /// The first looped scroll-window frame (battle contract line 525).
    /// </summary>
    public bool Settled { get; init; }

    /// <summary>The dialogue window (BG3) is open — its tilemap and tile transfers composed this frame.</summary>
    public bool DialogueOpen { get; init; }

    /// <summary>Current message id for the read loop's stall detector; null once the table runs out.</summary>
    public BattlesceneMessage? Message { get; init; }

    /// <summary>Composed dialogue lines; placement per the draw order below.</summary>
    public DialoguePage Page { get; init; } = new(ImmutableArray<ImmutableArray<DialogueGlyph>>.Empty);

    /// <summary>
    /// False on a fresh frame. It takes part in record equality, so two frames differing only here
    /// compare unequal.
    /// </summary>
    public bool WaitArrow { get; init; }

    /// <summary>The trio's condition windows' live HDMA origin shift (healer_menu's blind move); add to the rewrite's -50 screen-top origin, the Y row's sign matching the window's BG3 scroll ops and zero outside a shift.</summary>
    public int WindowShiftY { get; init; }

    /// <summary>Whether an attack animation's reaction shake is live this frame — the battlescene's dedicated tick-driven loop (AnimateCounterHit @ 0x90dde: a positive X-velocity streak at the system watchdog, 0 0 2 8 4 9 2 8 each frame while routine 2 is on the skip list; attack contract's ~250-300ms); otherwise the position and shadow are the originals'.</summary>
    public bool Shaking { get; init; }

    /// <summary>The shake's open spell residue, the tick-driven loop's X row (AnimateCounterHit @ 0x90dde: a positive X-velocity streak at the systemwatch 4 0 2 8 4 9 2 8) — past the frame stream's retirement the combat window ends while its residue still plays, the way the originals' engine keeps reading the queue after $7dd9 flips. Otherwise the 2kx9 chain's random picks, since the originals' own animator stream survives the script's end and serves new spells' member anims.</summary>
    public int ShakeSide { get; init; }

    /// <summary>The shake's X displacement by the chain's 4 0 2 8 4 9 2 8 cycle (AnimateCounterHit @ 0x90dde: a positive X-velocity streak at the systemwatch); legacy random-walk field.</summary>
    public int ShakeX { get; init; }

    /// <summary>The shake's Y displacement by the same cycle (AnimateCounterHit @ 0x90dde: a positive X-velocity streak at the systemwatch half of the chain; routine 2 hold 0, animateCharacter).</summary>
    public int ShakeY { get; init; }

    /// <summary>Whether routine 2's one-frame dust yp plays (AnimateCounterHit stack setup 0x90cb4-0x90cca: one iteration at counter down and the SPAWN_ON_HIT unit up, 0x9101a) — withheld once the combat window retires, the same queue the routine 9 and 15 death yp ride.</summary>
    public bool DustCloud { get; init; }

    /// <summary>
    /// False on a fresh frame, and carried unchanged through with-copies unless a copy sets it.
    /// </summary>
    public bool Finished { get; init; }

    /// <summary>The spell's combat head (in the shared slot-bank frame stream — above the member anims).</summary>
    public ImmutableArray<SpellSprite> SpellSprites { get; init; } = [];

    /// <summary>
    /// Rule-shifted, when a capped stream parks an in-window yp's index digits at
    /// the ruleset stride (line 1361).
    /// </summary>
    public int SpellTilesetFirstTile { get; init; } = 1312;

    /// <summary>
    /// The spell's invocation layer (the other 8x8 bank). Heads never draw
    /// there; the invocation / healer members (offset 0x18) do, through their
    /// own charmap. Tile wall visibility: boot table 3 (battle contract lines
    /// 898-1015).
    /// </summary>
    public ImmutableArray<SpellSprite> InvocationSprites { get; init; } = [];

    /// <summary>The invocation layer's own 8x8 wall on <see cref="SceneFrame.Graphics"/>, the same visibility as its sprites.</summary>
    public TileSet? InvocationTiles { get; init; }

    /// <summary>Rule-shifted, the same offset <see cref="SpellTilesetFirstTile"/> uses.</summary>
    public int InvocationTilesFirstTile { get; init; } = 0x0100;

    /// <summary>
    /// The composed palette load — every virtual rom bank the static boot set may
    /// have touched at their completion values (battle contract line 724).
    /// </summary>
    public BattlesceneGraphics? Graphics { get; init; }

    /// <summary>
    /// The live ally combatant index (the graphics_table loader's table index,
    /// battle contract line 655) — null only outside any draw mode.
    /// </summary>
    public int? AllyCombatant { get; init; }

    /// <summary>The live enemy combatant index (the loader's <c>ldy $3ede</c> count index at 0xb0892d, 0 outside) — null only outside any draw mode.</summary>
    public int? EnemyCombatant { get; init; }

    /// <summary>
    /// The spell tileset page as loaded, rule-shifted. Pure targets carry it
    /// unchanged from the read (line 1361, identity 1 on this build).
    /// </summary>
    public SpellTileset? SpellTileset { get; init; }

    /// <summary>
    /// Primary tile 0x130's palette tint: the countdown walk's current step, or 0
    /// before the op's enqueue and after its 4-step window (line 1361 off).
    /// </summary>
    public SpellTint Tint { get; init; }

    /// <summary>Step within the op's 4-step window, 1..4 (0 otherwise, line 1361).</summary>
    public int SpellCountdown { get; init; }

    /// <summary>
    /// Row-phase parity within the countdown step, 0 then 1 at the head's update
    /// event (the per-frame row toggle, battle contract lines 1274-1291; 0 for a
    /// step's first frame and whenever the chain is off).
    /// </summary>
    public int SpellToggle { get; init; }

    /// <summary>
    /// Null on a fresh frame. A with-copy shares the same StatusView instance.
    /// </summary>
    public StatusView? AllyStatus { get; init; }

    /// <summary>
    /// Null on a fresh frame. Shared by reference across with-copies, as with AllyStatus.
    /// </summary>
    public StatusView? EnemyStatus { get; init; }

    /// <summary>
    /// The ally status window's own V-state bit (offset 0x10d, the op byte's V
    /// on the beq at line 1186) — mutation writes its own DP zero at 0x68:1a68.
    /// Routine 46 only; 0 elsewhere.
    /// </summary>
    public int AllyStatusKind { get; init; }

    /// <summary>The ally status window's drawn bit — the spell tail and the op cycle's randomness; <see cref="AllyWindow"/>'s own counter, not the later per-buffer model.</summary>
    public bool AllyStatusActive { get; init; }

    /// <summary>The enemy status window's drawn bit — enemy windows toggle on their own counters and byte 0x436, never the systemwatch tail, so routine 51's random chain stays slave to its battle logic.</summary>
    public bool EnemyStatusActive { get; init; }

    /// <summary>
    /// The battle-side selector's two exact-to-enable rides (graphicsCharAnims
    /// straight-inline arms lines 1372-1382): the ally player draws while its
    /// combatant byte is ≤1, the enemy while that exact byte is 2.
    /// </summary>
    public int? AllySideCombatant { get; init; }

    /// <summary>The enemy's own-table exact-2 ride — a slot armed for combatant 2 going idle parks its animation off the constant. Only honoured while the side selector still picks the enemy: a feature disables it inline (graphicsCharAnims bit ComAnimHidden).</summary>
    public int? EnemySideCombatant { get; init; }

    /// <summary>
    /// The target's pinned animation record (battle contract line 516): this
    /// frame's outside render rode the wall record's pose (the feature's own
    /// bit 4 on this animation — the cast-side forwarding lines 1352-1365), not
    /// the battle display state.
    /// </summary>
    public bool AllyOutsideAnimation { get; init; }

    /// <summary>
    /// False on a fresh frame.
    /// </summary>
    public bool EnemyOutsideAnimation { get; init; }

    /// <summary>
    /// The enemy status window's V-state bit (offset 0x436, the same bit 0 read
    /// at routine 49's beq) — toggled by the routine's own counter walk: 0 and 3
    /// step it by 2, the settled parities jump it by 0x10 (battle contract lines
    /// 1104-1129).
    /// </summary>
    public int EnemyStatusKind { get; init; }

    /// <summary>
    /// The ally status window's own counter (offset 0xef), the toggle clocked by
    /// the randomised cadence of routineStackDraw 52 (lines 1022-1084); 0 outside.
    /// </summary>
    public int AllyStatusCounter { get; init; }

    /// <summary>
    /// 0 on a fresh frame.
    /// </summary>
    public int EnemyStatusCounter { get; init; }

    /// <summary>The ally status window's tile-phase frame: the counter's bit 5 (0 or 0x20) gates the row's first tile pair, with bit 4 inverted (line 1194).</summary>
    public int AllyStatusOffsetX { get; init; }

    /// <summary>Its row phase: the counter's bit 6, 0x40 or 0, four lines down (line 1200).</summary>
    public int AllyStatusOffsetY { get; init; }

    /// <summary>
    /// 0 on a fresh frame.
    /// </summary>
    public int EnemyStatusOffsetX { get; init; }

    /// <summary>The enemy status window's row phase: the counter's bit 6 times 3/2 cubed scale over 0x66, 0xf4 or 0x66 — offset 323, 338 or 355, added as 256 then one (lines 1116-1130).</summary>
    public int EnemyStatusOffsetY { get; init; }

    /// <summary>
    /// The ally status window's rendered anchor at this frame's update event
    /// (the op's 0x60/0x68 scroll targets, routine 52's updatedPointers write
    /// 0x92018), default 0 — the op waitFrames the rest (the op's own caption,
    /// line 1060).
    /// </summary>
    public (int X, int Y) AllyStatusAt { get; init; }

    /// <summary>
    /// (0, 0) on a fresh frame. It is compared element-wise in record equality.
    /// </summary>
    public (int X, int Y) EnemyStatusAt { get; init; }

    /// <summary>
    /// The combat-end dim: <c>litThePalette</c> parked the dialogue palette's BG2
    /// set on rows 4-5 straight to 15 (battle contract lines 724, 809) — the ally
    /// trio member's four figure-body rows (the unit contract's explain-with-mask
    /// set) composite at 15 until the whole-screen 15 retires them, the way the
    /// originals' write lands on the colour the live CGADSUB average already drew.
    /// </summary>
    public bool DimAllyPalette { get; init; }

    /// <summary>
    /// The live CGDATA of every persistent third load onto the six battlescene
    /// lines (battle contract lines 816, 841), in write order — the ROM owns the
    /// rows, a feature DMA rewrites them in place of the defaults.
    /// </summary>
    public ImmutableArray<PaletteOverride> Overrides { get; init; } = [];

    /// <summary>The battlescene lines no persistent load owns this frame — enough to keep swapping until combat (the healer's tear-off lands on a targeting frame, before the equip data's one).</summary>
    public int UntintedLines { get; init; }

    /// <summary>
    /// Declared explicitly because the copy constructor below removes the implicit parameterless
    /// one, and every `new SceneFrame { ... }` starts here. A fresh frame has each property at its
    /// initializer or type default: four zero palette levels, empty arrays, first tiles 1312 and
    /// 0x0100, nulls, zeros and false.
    /// </summary>
    public SceneFrame() { }
    /// <summary>
    /// Replaces the record's generated copy constructor, so every `with` expression runs this
    /// before applying its own init assignments. Field initializers still run before this body, so
    /// a property left out of the list below would not carry over. A copy would silently revert it
    /// to its initializer or default (PaletteLevels back to four zeros, SpellTilesetFirstTile back
    /// to 1312) while the source kept its value. Every new property needs a line here. It can be
    /// private only because the record is sealed.
    /// </summary>
    private SceneFrame(SceneFrame original)
    {
        // ImmutableArray is a struct, so this shares the source's underlying array rather than
        // duplicating it. Record equality compares ImmutableArray by array reference, not
        // contents, so a with-copy equals its source. Two frames built separately with equal
        // values in different arrays compare unequal.
        PaletteLevels = original.PaletteLevels;
        BackgroundX = original.BackgroundX;
        BackgroundScrollY = original.BackgroundScrollY;
        // Same sharing as PaletteLevels: an empty default and a copied one stay equal only because
        // they hold the same array.
        EnemyPlaneRows = original.EnemyPlaneRows;
        // Ally, Weapon, Enemy, Message, Page, Graphics, SpellTileset, InvocationTiles and the
        // status views are copied by reference. Whether two frames are equal then rests on those
        // types' own Equals.
        Ally = original.Ally;
        Weapon = original.Weapon;
        Enemy = original.Enemy;
        // A null GroundX copies as null and stays distinct from 0 under equality. The same holds
        // for every nullable combatant index below.
        GroundX = original.GroundX;
        GroundY = original.GroundY;
        AllyWindow = original.AllyWindow;
        EnemyWindow = original.EnemyWindow;
        AllyWindowCombatant = original.AllyWindowCombatant;
        EnemyWindowCombatant = original.EnemyWindowCombatant;
        AllyWindowLeft = original.AllyWindowLeft;
        EnemyWindowLeft = original.EnemyWindowLeft;
        AllyIdle = original.AllyIdle;
        EnemyIdle = original.EnemyIdle;
        AllyHp = original.AllyHp;
        AllyMp = original.AllyMp;
        EnemyHp = original.EnemyHp;
        EnemyMp = original.EnemyMp;
        Settled = original.Settled;
        DialogueOpen = original.DialogueOpen;
        Message = original.Message;
        // Page starts as a new DialoguePage on each fresh frame, but a with-copy reuses the
        // source's instance rather than creating another.
        Page = original.Page;
        WaitArrow = original.WaitArrow;
        WindowShiftY = original.WindowShiftY;
        Shaking = original.Shaking;
        ShakeSide = original.ShakeSide;
        ShakeX = original.ShakeX;
        ShakeY = original.ShakeY;
        DustCloud = original.DustCloud;
        Finished = original.Finished;
        SpellSprites = original.SpellSprites;
        // Without this line a copy would reset to 1312 (0x520) even when the source was
        // rule-shifted.
        SpellTilesetFirstTile = original.SpellTilesetFirstTile;
        InvocationSprites = original.InvocationSprites;
        InvocationTiles = original.InvocationTiles;
        // Likewise falls back to 0x0100 (256) if dropped from the copy.
        InvocationTilesFirstTile = original.InvocationTilesFirstTile;
        Graphics = original.Graphics;
        AllyCombatant = original.AllyCombatant;
        EnemyCombatant = original.EnemyCombatant;
        SpellTileset = original.SpellTileset;
        Tint = original.Tint;
        SpellCountdown = original.SpellCountdown;
        SpellToggle = original.SpellToggle;
        AllyStatus = original.AllyStatus;
        EnemyStatus = original.EnemyStatus;
        AllyStatusKind = original.AllyStatusKind;
        AllyStatusActive = original.AllyStatusActive;
        EnemyStatusActive = original.EnemyStatusActive;
        AllySideCombatant = original.AllySideCombatant;
        EnemySideCombatant = original.EnemySideCombatant;
        AllyOutsideAnimation = original.AllyOutsideAnimation;
        EnemyOutsideAnimation = original.EnemyOutsideAnimation;
        EnemyStatusKind = original.EnemyStatusKind;
        AllyStatusCounter = original.AllyStatusCounter;
        EnemyStatusCounter = original.EnemyStatusCounter;
        AllyStatusOffsetX = original.AllyStatusOffsetX;
        AllyStatusOffsetY = original.AllyStatusOffsetY;
        EnemyStatusOffsetX = original.EnemyStatusOffsetX;
        EnemyStatusOffsetY = original.EnemyStatusOffsetY;
        // Tuples copy by value and compare element-wise, so the two status anchors need nothing
        // beyond plain assignment.
        AllyStatusAt = original.AllyStatusAt;
        EnemyStatusAt = original.EnemyStatusAt;
        DimAllyPalette = original.DimAllyPalette;
        Overrides = original.Overrides;
        // The list follows declaration order, so a property missing from the copy shows up by
        // laying the two side by side. The assignments are independent, and their order has no
        // effect.
        UntintedLines = original.UntintedLines;
    }
}
