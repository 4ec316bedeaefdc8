namespace SF2.Core.Data.Graphics;

using System.Collections.Immutable;
using System.Runtime.InteropServices;
using SF2.Core.Sound;

// The overlay half of the spell sprite table: the hardware sprites from 38 up (the
// battle remaps the in-battle box sprites just past that range, TXT_000991a8), the
// 25 six-word slots behind table payload field 2, and the per-spell state the
// scripts keep in globals.
public sealed class SpellStage
{
    /// <summary>
    /// Overlay sprites run from 38 to 63. Slot i of the 25 drives sprite 38 + i, so the last slot
    /// lands on sprite 62, inside the 64.
    /// </summary>
    public const int FirstSprite = 38;
    public const int SpriteTotal = 64;
    public const int SlotCount = 25;
    public const int SlotWords = 6;
    public const int InvocationFirstSprite = 20;
    public const int TrailLength = 32;

    public SpellStage(Func<int, int> random, Func<int, SpellTileset> tilesets, SpellTables tables, int enemySprite,
        Func<int, InvocationSprite>? invocations = null, InvocationLayout? invocationLayout = null,
        InvocationLayout? invocationMirrorLayout = null)
    {
        Random = random;
        Tilesets = tilesets;
        Tables = tables;
        EnemySprite = enemySprite;
        Invocations = invocations;
        InvocationLayout = invocationLayout;
        InvocationMirrorLayout = invocationMirrorLayout;
        // Every overlay sprite starts hidden, with a zero tile index, so Snapshot leaves them all
        // out until something is built on them.
        ClearSprites();
    }

    public Func<int, int> Random { get; }
    public Func<int, SpellTileset> Tilesets { get; }
    public SpellTables Tables { get; }
    public int EnemySprite { get; set; }

    // gBattle_unknown28, and within gSpellAnimation the word at 0x98: a toggle the
    // spells count against the slot limit, a log of characters sounded this scene,
    // the countdown armed for the next slot, and the last tile handed to a reaction.
    public int Toggle { get; set; }

    // The countdown to arm, and the byte at gSpellAnimation[8]. A slot declared while
    // it is armed takes the countdown for its word 3 and the state for its word 1,
    // which leaves that slot waiting before the body of the table runs.
    public int Countdown { get; set; }

    public int State { get; set; }

    // Word 0 of gBattle_unknown32, the step which gives the caster back its own 64
    // sprites and the enemy its 64 in the overlay.
    public int ActorSwitchState { get; set; }

    // Set while a reaction is showing, with nothing else to switch to an idle pose.
    public bool ReactionHold { get; set; }

    // The low byte of gBanimationLetter. Its top bit is what flip-flops a script's
    // reaction list; bit 0 is the second variation of every spell's pose.
    public int VariationByte { get; set; }

    public bool Mirrored => (VariationByte & 0x80) != 0;

    // gSpellShake: the frames of the background shake still to run.
    public int ShakeCount { get; set; }

    // The display line everything on the playfield is placed at. routine_7282: sprite
    // 20 onward added just before the 80 goes into gBattle_unknown14[4]. It is not zero
    // between spells, so the cast has to start by setting it.
    public int BackgroundScroll { get; set; }

    // gBattle_unknown30 and gBattle_unknown32. ScreenFade, 0x1752: the palette line
    // goes down to black in two sweeps of nine frames.
    public (int Line, int Frames)? FadeRequest { get; set; }

    // Line 2 is faded to black; the variant used by the reaction speeches.
    public bool DimAllyPalette { get; set; }

    public SpellTileset Tileset { get; set; } = null!;

    // The tiles the in-battle box sprites draw at (281). They default to the
    // battle's own pool, which in battle holds the art the booster uploaded.
    public int TilesetFirstTile { get; set; } = 0x520;

    public Func<int, InvocationSprite>? Invocations { get; }
    public InvocationLayout? InvocationLayout { get; }
    public InvocationLayout? InvocationMirrorLayout { get; }

    // The one summoned onto the caster's still.
    public InvocationSprite? Invocation { get; private set; }

    private readonly int[] _invocationFrames = [-1, -1];
    private readonly int[] _invX = new int[16];
    private readonly int[] _invY = new int[16];
    private readonly int[] _invTile = new int[16];
    private readonly int[] _invLayer = new int[16];

    /// <summary>
    /// This is -1 until LoadInvocationFrame sets a frame for the current page, and at -1
    /// InvocationTiles is null.
    /// </summary>
    public int InvocationFrame => _invocationFrames[InvocationSecondPage ? 1 : 0];

    // 0x3762's 0x1b36.toggle. It picks both the page of that sprite's tiles and the 256-tile
    // base they are drawn from (3890), so a page is one set of frames.
    public bool InvocationSecondPage { get; private set; }

    // ReactToSpell 47e6/47f2: the invocation line and the sound, but no movement, frame rate
    // or status line - those are the caster's. Armed in BeginInvocation, taken once.
    public bool InvocationStartRequested { get; private set; }

    // The block at 0x4e00. It has no frames of its own, so it writes into the stage: movement
    // in the invocation scene and the shared movement step, the status lines everywhere but a
    // summon's own scene, the frame rate and the setup only where that codepath is invoked.
    // The frame to LoadInvocationFrame and 15's movement read is the one for the page
    // it is switching to and starts; left for the page it leaves behind all game.
    // 0x41b0's second word does not feed that read (every table's is 0).
    public void BeginInvocation(int index)
    {
        // A layout is needed as well as the pictures, because PlaceInvocation and
        // RefreshInvocationTiles read it without a null check.
        if (Invocations is null || InvocationLayout is null) throw new NotSupportedException(
            "The scene plays a summon's invocation and no invocation pictures were given.");
        Sound(77);
        var sprite = Invocations(index);
        Invocation = sprite;
        // Both pages forget their frame, so the next summon never shows a frame kept from the last
        // one.
        _invocationFrames[0] = _invocationFrames[1] = -1;
        InvocationSecondPage = false;
        InvocationStartRequested = true;
        // This runs after the page is set back to the first, so the grid's tiles come from that
        // page.
        PlaceInvocation(sprite.X, sprite.Y);
    }

    public void ClearInvocation()
    {
        Invocation = null;
        _invocationFrames[0] = _invocationFrames[1] = -1;
        InvocationStartRequested = false;
    }

    public bool TakeInvocationStart()
    {
        // This is one-shot: it answers true once for each BeginInvocation, then false until the
        // next one.
        if (!InvocationStartRequested) return false;
        InvocationStartRequested = false;
        return true;
    }

    public void LoadInvocationFrame(int frame)
    {
        // LoadSpellTiles (3e06) shows whichever set of frames the booster last drew, and sprite 0's
        // tile and palette line there are fixed for the whole scene.
        if (Invocation == null) return;
        // With no invocation the frame is ignored. With an invocation, a frame outside its frame
        // list throws.
        if (frame < 0 || frame >= Invocation.Frames.Length) throw new ArgumentOutOfRangeException(nameof(frame));
        // Only the page now showing takes the frame; the other page keeps its own.
        _invocationFrames[InvocationSecondPage ? 1 : 0] = frame;
    }

    // The set of frames this scene is showing and the tile base it is drawn from: the second
    // page draws from the battle's pool, the first from tile 256.
    public (TileSet Frames, int Base)? InvocationTiles =>
        Invocation is { Frames.Length: > 0 } && InvocationFrame >= 0
            ? (InvocationSecondPage ? Invocation.Frames[InvocationFrame].SpellTiles : Invocation.Frames[InvocationFrame].AllyTiles,
               InvocationSecondPage ? 0x520 : 0x100)
            : null;

    public int InvocationX(int sprite) => _invX[sprite];
    public int InvocationY(int sprite) => _invY[sprite];
    public void AddInvocationY(int sprite, int delta) => _invY[sprite] += delta;

    // The same 16 colours on line 1 (3812), wherever this line is being drawn. The summoning
    // caller line 0, the caster's through the overlay are line 2 and the enemy line 3.
    public ImmutableArray<PaletteOverride> InvocationPalette()
    {
        if (Invocation is null) return [];
        var builder = ImmutableArray.CreateBuilder<PaletteOverride>(Invocation.Colors.Length);
        for (var i = 0; i < Invocation.Colors.Length; i++) builder.Add(new(0, i + 1, Invocation.Colors[i]));
        return builder.MoveToImmutable();
    }

    public void PlaceInvocation(int x, int y)
    {
        for (var i = 0; i < 16; i++)
        {
            // The grid is column-major. For example, i = 5 is column 1, row 1, at (x + 32, y +
            // 32), and i = 1 lies directly below i = 0.
            _invX[i] = x + 32 * (i / 4);
            _invY[i] = y + 32 * (i % 4);
            _invTile[i] = InvocationLayout!.Tile(i, InvocationSecondPage);
            _invLayer[i] = 2;      // in front of every plane
        }
    }

    // The block at 498e recomputes each sprite's tile from its own position, because
    // LoadSpellTiles may have drawn a new page and its toggle with it.
    public void RefreshInvocationTiles()
    {
        // Positions stay put; only the tile follows the page now showing.
        for (var i = 0; i < 16; i++) _invTile[i] = InvocationLayout!.Tile(i, InvocationSecondPage);
    }

    // 0x3762 switches between the two pages of 8 frames (21..37): toggle ^ 8 and back (373b).
    public void ToggleInvocationPage() => InvocationSecondPage = !InvocationSecondPage;

    public void SetInvocationPage(bool second) => InvocationSecondPage = second;

    // The struct at 0x39f8: the 4x4 grid of the invocation layout, either as the picture
    // itself or as sprites from firstSprite on.
    public void InvocationGrid(int firstSprite, int x, int y, InvocationLayout layout, bool second, bool picture)
    {
        for (var i = 0; i < 16; i++)
        {
            var ix = x + 32 * (i / 4);
            var iy = y + 32 * (i % 4);
            var tile = layout.Tile(i, second);
            // The picture form writes the invocation's own 16 entries. The sprite form writes
            // stage sprites firstSprite to firstSprite + 15, which must stay under 64.
            if (picture)
            {
                _invX[i] = ix; _invY[i] = iy; _invTile[i] = tile; _invLayer[i] = 2;
                continue;
            }
            var sprite = firstSprite + i;
            SetX(sprite, ix); SetY(sprite, iy); SetTile(sprite, tile);
            // Size 0x0f reads back in Snapshot as 4 by 4, the same shape SnapshotInvocation gives
            // each picture piece.
            SetSize(sprite, 0x0f);
            SetValue(sprite, 2);
        }
    }

    public ImmutableArray<SpellSprite> SnapshotInvocation()
    {
        if (Invocation is null) return [];
        var builder = ImmutableArray.CreateBuilder<SpellSprite>(16);
        for (var i = 0; i < 16; i++)
            builder.Add(new(InvocationFirstSprite + i,
                _invX[i] & 511, _invY[i] & 511, 4, 4,
                _invTile[i] & 0x7ff, (_invTile[i] & 0x800) != 0, (_invTile[i] & 0x1000) != 0, _invLayer[i]));
        return builder.MoveToImmutable();
    }

    // What a cast has done to the whole playfield this frame.
    public SpellTint Tint { get; set; }
    public MdColor? Flash { get; set; }   // RedFlash's one-frame write to palette 3 entry 14, an in-battle view only
    public ImmutableArray<PaletteOverride> PaletteWrites { get; set; } = [];
    public void Sound(int word) => _sounds.Add(SoundCommand.FromWord(word));

    private readonly List<SoundCommand> _sounds = [];
    public ImmutableArray<SoundCommand> TakeSounds()
    {
        // This drains the queue, so each queued sound is handed out exactly once.
        if (_sounds.Count == 0) return ImmutableArray<SoundCommand>.Empty;
        var result = _sounds.ToImmutableArray();
        _sounds.Clear();
        return result;
    }
    private int _pulseValue;
    private int _pulseHold;
    private int _pulseCounter;
    private readonly ushort[] _y = new ushort[SpriteTotal];
    private readonly ushort[] _x = new ushort[SpriteTotal];
    private readonly ushort[] _tile = new ushort[SpriteTotal];
    private readonly byte[] _size = new byte[SpriteTotal];
    private readonly byte[] _value = new byte[SpriteTotal];
    private readonly ushort[] _slots = new ushort[SlotCount * SlotWords];
    private readonly ushort[] _trailX = new ushort[32];
    private readonly ushort[] _trailY = new ushort[32];

    public int Y(int sprite) =>
        _y[sprite];

    public int X(int sprite) =>
        _x[sprite];

    public int Tile(int sprite) =>
        _tile[sprite];

    public void SetY(int sprite, int value)
    {
        _y[sprite] = (ushort)value;
    }

    public void SetX(int sprite, int value)
    {
        _x[sprite] = (ushort)value;
    }

    public void SetTile(int sprite, int value)
    {
        _tile[sprite] = (ushort)value;
    }

    public void AddY(int sprite, int delta)
    {
        _y[sprite] = (ushort)(_y[sprite] + delta);
    }

    public void AddX(int sprite, int delta)
    {
        _x[sprite] = (ushort)(_x[sprite] + delta);
    }

    public void AddTile(int sprite, int delta)
    {
        _tile[sprite] = (ushort)(_tile[sprite] + delta);
    }

    public void SetSize(int sprite, int size)
    {
        _size[sprite] = (byte)size;
    }

    public int Value(int sprite) =>
        _value[sprite];

    public void SetValue(int sprite, int value)
    {
        _value[sprite] = (byte)value;
    }

    // routine_6038: off screen, width-height cleared, tile zero, and then an X the
    // display never shows: the game hides a sprite twice over.
    public void Clear(int sprite)
    {
        _y[sprite] = 1;
        _size[sprite] = 0;
        _tile[sprite] = 0;
        _x[sprite] = 1;
    }

    // FUN_000060ba: the Y alone is the hide here, which leaves the size, tile and
    // value the sprite was destroyed with on the staged copy.
    public void Hide(int sprite) =>
        _y[sprite] = 1;

    public void ClearSprites()
    {
        for (var sprite = FirstSprite; sprite < SpriteTotal; sprite++)
        {
            _y[sprite] = 1;
            _size[sprite] = 0;
            // 49152 is bits 14 and 15 with tile index 0: the high bits Construct always sets, on a
            // sprite Snapshot skips.
            _tile[sprite] = 49152;
            _x[sprite] = 1;
            _value[sprite] = 0;
        }
    }

    // The fields one staged piece supplies; the tile always has bits 14 and 15 set.
    public int Construct(SpellPiece piece, int sprite)
    {
        _value[sprite] = (byte)piece.Value;
        _y[sprite] = (ushort)piece.Y;
        _size[sprite] = (byte)piece.SizeByte;
        // This returns the next sprite number so several pieces can be built in a row.
        _tile[sprite] = (ushort)(piece.Tile | (piece.Mirrored ? 2048 : 0) | (piece.Flipped ? 4096 : 0) | 16384 | 32768);
        _x[sprite] = (ushort)piece.X;
        return sprite + 1;
    }

    // routine_531a: count consecutive pieces of a table onto consecutive sprites. It copies
    // through the word layout, so the signed Y and X are reinterpreted as t16 and the value
    // byte returns to the sprite; the placement is the entry's own offset by (dx, dy)+128.
    public void ConstructComplex(string table, int first, int count, int sprite, int dx, int dy)
    {
        for (var i = 0; i < count; i++)
        {
            var piece = Tables.Piece(table, first + i);
            // The placement is offset by 128. For example, a piece at Y -8 with dy 0 goes to 120.
            _y[sprite + i] = (ushort)(piece.Y + dy + 128);
            _size[sprite + i] = (byte)piece.SizeByte;
            _tile[sprite + i] = (ushort)(piece.Tile | (piece.Mirrored ? 2048 : 0) | (piece.Flipped ? 4096 : 0) | 16384 | 32768);
            _x[sprite + i] = (ushort)(piece.X + dx + 128);
            _value[sprite + i] = (byte)piece.Value;
        }
    }

    // The 32 points behind sprites 14 and 15.
    public int TrailX(int index) => _trailX[index];
    public int TrailY(int index) => _trailY[index];

    public void SetTrail(int index, int x, int y)
    {
        _trailX[index] = (ushort)x;
        _trailY[index] = (ushort)y;
    }

    public int Allocate(int kind)
    {
        for (var slot = 0; slot < SlotCount; slot++)
        {
            // A nonzero word 0 marks a slot as taken. A kind of 0 would leave the slot looking
            // free. The search returns -1 when all 25 slots are taken.
            if (_slots[slot * 6] != 0) continue;
            // Words 1-5 are zeroed so a new occupant never starts with the last one's counters.
            for (var word = 1; word < SlotWords; word++) _slots[slot * 6 + word] = 0;
            _slots[slot * 6] = (ushort)kind;
            return slot;
        }
        return -1;
    }

    public int Word(int slot, int word) =>
        _slots[slot * 6 + word];

    /// <summary>
    /// Example: 0xfffa reads as -6.
    /// </summary>
    public int SignedWord(int slot, int word) =>
        unchecked((short)_slots[slot * 6 + word]);

    public void SetWord(int slot, int word, int value)
    {
        _slots[slot * 6 + word] = (ushort)value;
    }

    public void AddWord(int slot, int word, int delta)
    {
        _slots[slot * 6 + word] = (ushort)(_slots[slot * 6 + word] + delta);
    }

    public void ClearSlots() => Array.Clear(_slots);

    // Field 2 of a slot: the 22 bytes behind the spell script's sprite table.
    public int Byte(int slot, int at)
    {
        var word = _slots[slot * 6 + at / 2];
        // The bytes are big-endian within a word. For example, at = 2 is the high byte of word 1,
        // and at = 3 is its low byte.
        return at % 2 == 0 ? word >> 8 : word & 0xff;
    }

    public void SetByte(int slot, int at, int value)
    {
        var word = _slots[slot * 6 + at / 2];
        _slots[slot * 6 + at / 2] = (ushort)(at % 2 == 0 ? ((value & 0xff) << 8) | (word & 0xff) : (word & 0xff00) | (value & 0xff));
    }

    // routine_75c4: every state-0 entry is overwritten by the ones after it, and the
    // sprites behind those entries move down with them.
    public void ShiftParticles()
    {
        // Slot 24 has no successor to pull down, so the scan stops before it.
        for (var slot = 0; slot < 24; slot++)
        {
            if (_slots[slot * 6] != 0) continue;
            for (var i = slot; i < 24; i++)
            {
                Array.Copy(_slots, (i + 1) * 6, _slots, i * 6, 6);
                // Slot i and sprite 38 + i move together, so each slot keeps driving the sprite it
                // built.
                var from = FirstSprite + i + 1;
                var to = FirstSprite + i;
                (_y[to], _x[to], _tile[to], _size[to], _value[to]) = (_y[from], _x[from], _tile[from], _size[from], _value[from]);
            }
        }
    }

    // Adds a signed amount into the 16-bit word at 0x50(A2) or 0x52(A2) and returns
    // what fell out of the low byte into the high one (the carry / negative-carry of
    // chapter 5, and the auto-scroll's steady ±1 in state 16).
    public int Step(int slot, int word, long value)
    {
        // The value is cut to 16 bits first. Example: 0x180 plus a stored 0x10 stores 0x90 and
        // returns 1. For a total of -0x190, it stores -0x90 (0xff70) and returns -1.
        var total = (short)((short)value + (short)_slots[slot * 6 + word]);
        int low, carry;
        if (total >= 0) { low = total & 0xff; carry = total >> 8; }
        else { low = -(-total & 0xff); carry = -(-total >> 8); }
        _slots[slot * 6 + word] = (ushort)low;
        return carry;
    }

    // The background offset for each remaining frame of the spell shake.
    public static int ShakeOffset(int count) => count switch
    {
        4 => -3, 3 => 3, 2 => 2,
        1 => -2, _ => 0
    };

    // DisplayAttackAnimation's busy test is the shake slides as well as the scene
    // state, and a shake requested while one is running is ignored.
    public void StartShake()
    {
        if (ShakeCount == 0) ShakeCount = 4;
    }

    public void SlideBackground()
    {
        if (ShakeCount == 0) return;
        BackgroundScroll += ShakeOffset(ShakeCount);
        ShakeCount--;
    }

    // RedFlash (21da) and GreenFlash (2388). The table's word 0 is the colour, words 4
    // and 2 the hold before it is shown and before it is taken off again, each held a
    // random number of frames longer.
    public void Pulse(string table)
    {
        // The counter and the hold are both kept to a byte, so a hold of at most 255 frames can
        // always be reached.
        _pulseCounter = (_pulseCounter + 1) & 0xff;
        if (_pulseCounter < _pulseHold) return;
        _pulseCounter = 0;
        // The colour alternates. When off, it turns on with word 0 and holds for word 4's frames.
        // When on, it turns off (0) and holds for word 2's frames.
        var wasOff = _pulseValue == 0;
        var hold = wasOff ? Tables.U16(table, 4) : Tables.U16(table, 2);
        _pulseValue = wasOff ? Tables.U16(table, 0) : 0;
        _pulseHold = (hold + Random(hold)) & 0xff;
        // The mask keeps only the even steps of each 4-bit channel.
        var colour = new MdColor((ushort)(_pulseValue & 0xeee));
        PaletteWrites = ImmutableCollectionsMarshal.AsImmutableArray<PaletteOverride>([new(0, 0, colour), new(2, 2, colour)]);
    }

    public void ResetPulse()
    {
        _pulseValue = 0;
        _pulseHold = 0;
        _pulseCounter = 0;
    }

    // Picks the sprite size and tile offset whose first word is the count, out of entries
    // stored word, size, toggle; a count matching no row leaves the sprite as it is.
    public void SetFrame(string table, int first, int entries, int sprite, int count)
    {
        for (var index = 0; index < entries; index++)
        {
            // Each row is 6 bytes: the count word, a word whose high byte is the size, and the
            // tile offset. For example, row 2 starts at first + 12.
            var offset = first + 6 * index;
            if (Tables.U16(table, offset) != count) continue;
            _size[sprite] = (byte)(Tables.U16(table, offset + 2) >> 8);
            // SetSpriteTile (6000) keeps the sprite's old page bits under the new offset.
            SetTile(sprite, (_tile[sprite] & 0xf800) + Tables.U16(table, offset + 4) + 0x520);
            return;
        }
    }

    public ImmutableArray<SpellSprite> Snapshot()
    {
        var builder = ImmutableArray.CreateBuilder<SpellSprite>();
        for (var sprite = FirstSprite; sprite < SpriteTotal; sprite++)
        {
            var size = _size[sprite];
            var tile = _tile[sprite];
            // A zero tile index marks an unused or cleared sprite, so that sprite is left out.
            if ((tile & 0x7ff) == 0) continue;
            // Size bits 2-3 give the width and bits 0-1 the height, each 1 to 4. For example, 0x0f
            // is 4 by 4 and 0x05 is 2 by 2.
            builder.Add(new(sprite, _x[sprite] & 511, _y[sprite] & 511, (size >> 2 & 3) + 1, (size & 3) + 1,
                tile & 0x7ff, (tile & 2048) != 0, (tile & 4096) != 0, _value[sprite]));
        }
        return builder.ToImmutable();
    }
}

public static class SpellTints
{
    // A copy of the palette with the tint applied.
    public static Palette Apply(Palette palette, SpellTint tint, int line)
    {
        if (tint == SpellTint.None || (tint == SpellTint.Apollo && line != 0 && line != 2)) return palette;
        var colors = palette.Colors.ToBuilder();
        for (var i = 0; i < colors.Count; i++)
        {
            int red = colors[i].Red, green = colors[i].Green, blue = colors[i].Blue;
            switch (tint)
            {
                case SpellTint.Red:
                case SpellTint.Apollo: green >>= 1; blue >>= 1; break;
                case SpellTint.Dark: red >>= 1; green >>= 1; blue >>= 1; break;
                case SpellTint.Dim:
                    // Shift binds looser than add, so this is (c + c/2) / 2, about three quarters.
                    // For example, 7 becomes 5.
                    red = red + (red >> 1) >> 1;
                    green = green + (green >> 1) >> 1;
                    blue = blue + (blue >> 1) >> 1;
                    break;
                case SpellTint.Greyscale:
                    // SpriteInfoUpdate truncates its 32-bit result to the 16-bit palette word
                    // at 0x232(A2); for the 4-bit nibbles that is the sum's low nibble before
                    // the extra shift (5f24-5f26).
                    var grey = ((2 * (red + 2 * green + (blue >> 1)) / 3) & 0xf) >> 1;
                    red = green = blue = grey;
                    break;
            }
            // The channels are packed back at bits 1, 5 and 9, one per nibble.
            colors[i] = new((ushort)((blue << 9) | (green << 5) | (red << 1)));
        }
        return new(colors.ToImmutable());
    }
}
