using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Maps;
using SF2.Core.Game.Rules;
using static SF2.Core.Battle.Rules.GameFlags;

namespace SF2.Core.Field.Rules;

/// <summary>Map occupancy probes: field entities, pick-up items, chests, containers, area searches and warps.</summary>
/// <remarks>
/// Sources: explorationfunctions_0.asm (chests and containers), explorationfunctions_1.asm
/// (non-chest items, warps, terrain helpers, GetActivatedEntity) and explorationfunctions_2.asm
/// (WaitForEvent, CheckArea).
/// WaitForEvent also rotates the talked-to entity to face the player and lets it approach while the
/// message box is on screen (explorationfunctions_3.asm:177-218); none of that changes anything the
/// reverse engine reads, so it is not modelled.
/// </remarks>
public static class Probes
{
    /// <summary><c>NORTH_X_OFFSET</c>/<c>NORTH_Y_OFFSET</c> (explorationfunctions_0.asm:6) and the facing consts of the same file.</summary>
    public const int UnitsPerCell = 384;

    /// <summary>Entity 0 is the player: it is the one the field re-draws and the one player input drives (explorationfunctions_2.asm:181-187).</summary>
    public const int PlayerEntity = 0;

    /// <summary>The leader's slot; the entity rules already keep it off the map (<see cref="EntityMotion"/>).</summary>
    private const int Leader = 0;

    /// <summary>Low two bits: the facing identifier. The POSs with <c>$10</c> set (the ODD_SPRT_POS case) are not handled.</summary>
    private const int FacingMask = 0x03;

    /// <summary>Entities 1..47: the scanned range of the GetActivatedEntity loop and of the area-search entity markers.</summary>
    private const int ScannedSlots = 48;

    // ----- pick-up items -----
    //
    // ITEM_NOTHING_ID / ITEM_MASK / ITEM_CHEST_START / MAX_ITEMS / CHECKNOTHING
    // (macrodefines_2.asm:471-490).

    /// <summary>The "nothing" item: what a flagged chest or an empty slot yields, and what closes a chest.</summary>
    private const int ItemNothing = 0x7F;

    /// <summary>Strips the chest bit, leaving the item index.</summary>
    private const int ItemEntryMask = 0x7F;

    /// <summary>Chest items at or above this index are gold; CheckChestItem does not handle them.</summary>
    private const int GoldChestStart = 0x80;

    /// <summary>Capacity of an item window (macrodefines_2.asm:473).</summary>
    private const int ItemSlots = 4;

    /// <summary>The result of <see cref="CheckArea"/> with nothing square in front of the player.</summary>
    private const int KeepCurrent = -1;

    /// <summary>Width and height of the collision layout in cells.</summary>
    private const int MapSize = 64;

    /// <summary>Maps a player facing to the cell one step ahead.</summary>
    private static (int X, int Y) FacingOffset(int facing) => (facing & FacingMask) switch
    {
        0 => (UnitsPerCell, 0),
        1 => (0, -UnitsPerCell),
        2 => (-UnitsPerCell, 0),
        _ => (0, UnitsPerCell),
    };

    /// <summary>Whether the member occupies a field entity slot, follower or player (*_SPRT_POS; <see cref="FieldState"/>).</summary>
    public static bool IsFollowerEntity(FieldState field, int entity)
    {
        ArgumentNullException.ThrowIfNull(field);
        // A slot counts as a follower only when it appears in the follower list; a slot not in the
        // list gets -1 from IndexOf and so false.
        return Array.IndexOf(field.Roles.Followers, entity) >= 0;
    }

    /// <summary>
    /// The field entity the player is facing, or null when nothing is within one cell of the middle of
    /// the square directly in front of the leader (GetActivatedEntity, explorationfunctions_1.asm:369-413).
    /// </summary>
    public static ActivatedEntity? GetActivatedEntity(FieldState field)
    {
        ArgumentNullException.ThrowIfNull(field);

        // Throws NotSupportedException when entity 0 is absent, so every later step can rely on a
        // present player.
        var player = PlayerOf(field);
        // Only the low two bits count, so any facing value picks one of the four neighbours.
        int facing = player.Facing & FacingMask;
        // Only the point in units is kept. The match below is by distance, not by cell, so an
        // entity part way through a step into the square still counts.
        var (_, _, pixelX, pixelY) = FacingTarget(field, player, facing);

        // Slots 0 to 47 in order, and the lowest matching slot wins; slot 0 is the leader itself
        // and is skipped below.
        for (int slot = PlayerEntity; slot < ScannedSlots; slot++)
        {
            // The followers stand on the player's tile, and the ODD_SPRT_POS members can be too.
            if (slot == Leader || IsFollowerEntity(field, slot)) continue;

            var entity = field.Entities[slot];
            if (!entity.Present) continue;

            // The nearest committed step, else the settled pose (PosOffsetToWorkRam, pose.asm:116-127).
            var travel = entity.Travel;
            (int x, int y) = travel is null
                ? (entity.X * UnitsPerCell, entity.Y * UnitsPerCell)
                : (travel.X, travel.Y);

            // Manhattan distance in units. An entity 200 across and 150 along from the point
            // scores 350 and is found. A settled entity one cell away scores exactly 384 and is
            // not.
            int distance = Math.Abs(x - pixelX) + Math.Abs(y - pixelY);
            if (distance < UnitsPerCell) return new ActivatedEntity(slot, entity.Facing, facing);
        }
        return null;
    }

    /// <summary>The floor item at a cell, if any (GetItem, explorationfunctions_1.asm:417-437).</summary>
    public static ItemLookup? GetItem(ImmutableArray<MapItem> items, int x, int y)
    {
        // Entries are scanned in table order and the first one at the cell is returned, so a later
        // entry at the same cell is never seen.
        foreach (var item in items)
        {
            // Only the cell's first entry is read.
            if (item.X != x || item.Y != y) continue;
            return new ItemLookup(x, y, item.Flag, item.Item);
        }
        return null;
    }

    /// <summary>
    /// The chest at a cell, if any, with the layout's chest block's item (GetItemChest,
    /// explorationfunctions_1.asm:440-458; table_MapData_ChestBlockPositions in
    /// data/maps/offsetlists.asm, built from mapdatapointers.asm:3203-3204's
    /// mapdatachestposblock).
    /// </summary>
    public static ItemLookup? GetChestItem(ImmutableArray<ChestBlock> chests, int x, int y)
    {
        // As with floor items, the first chest entry at the cell wins.
        foreach (var chest in chests)
        {
            if (chest.X != x || chest.Y != y) continue;
            return new ItemLookup(x, y, chest.Flag, chest.Item);
        }
        return null;
    }

    /// <summary>The non-chest floor item at a cell, if any (GetItem; explorationfunctions_1.asm:417-437).</summary>
    public static ItemLookup? GetNonChestItem(ImmutableArray<MapItem> otherItems, int x, int y) => GetItem(otherItems, x, y);

    /// <summary>
    /// Opens a chest: the item it yields (<see cref="ItemNothing"/> when the chest's flag is already
    /// set), and the cell becomes the open variant (ChestGetItem mode 1, explorationfunctions_1.asm:142-183).
    /// Returns <c>null</c> when the cell holds no chest.
    /// </summary>
    public static int? OpenChest(FieldState field, BattleState state, ImmutableArray<ChestBlock> chests, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(state);
        // With no chest entry at the cell, nothing is written and null is returned.
        var chest = GetChestItem(chests, x, y);
        if (chest is null) return null;

        // The item is decided from the flag as it was before this call. The flag is then set and
        // the cell rewritten even when the chest was already open, so opening it again yields
        // ItemNothing and changes nothing else.
        int item = Check(state, chest.Flag) ? ItemNothing : chest.Item;
        Set(state, chest.Flag);
        SetCell(field, x, y, OpenChestCell);
        return item;
    }

    /// <summary>Closes a chest: its flag clears and the cell becomes closed again (SetChestFlag mode 0; explorationfunctions_1.asm:98-121).</summary>
    public static void CloseChest(FieldState field, BattleState state, ImmutableArray<ChestBlock> chests, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(state);
        var chest = GetChestItem(chests, x, y);
        if (chest is null) return;

        // Clearing the flag is what lets the next open yield the item again.
        Clear(state, chest.Flag);
        SetCell(field, x, y, ClosedChestCell);
    }

    /// <summary><c>GetTreasureItemID</c>: the item CheckChestItem would hand over, for the <c>%I</c> substitution (mesdispatch.asm:2257-2321).</summary>
    /// <returns>The chest item (<see cref="ItemNothing"/> once the chest is empty), or <c>-1</c> when the cell holds no chest.</returns>
    public static int CheckChestItem(FieldState field, BattleState state, ImmutableArray<ChestBlock> chests, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(state);
        var chest = GetChestItem(chests, x, y);
        if (chest is null) return -1;

        int item = Check(state, chest.Flag) ? ItemNothing : chest.Item;
        // Both the closed and the open chest cell carry the Chest trigger, so an opened chest
        // reports ItemNothing here. A chest entry on a cell with another trigger reports -1.
        // Nothing is written either way.
        return CellOf(field, x, y).Trigger == MapCellTrigger.Chest ? item : -1;
    }

    /// <summary><c>GetTreasureItemID</c>: the item CheckNonChestItem would hand over, for the <c>%I</c> substitution.</summary>
    /// <returns>The floor item (<see cref="ItemNothing"/> once emptied), or <c>-1</c> when the cell holds no floor item.</returns>
    public static int CheckNonChestItem(BattleState state, ImmutableArray<MapItem> otherItems, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(state);
        var item = GetNonChestItem(otherItems, x, y);
        if (item is null) return -1;

        // The grant is read before the flag is set, so the first check hands over the item and
        // every later one gets ItemNothing until RefillNonChestItem clears the flag.
        int granted = Check(state, item.Flag) ? ItemNothing : item.Item;
        // SetFlagBit is unconditional, even when the item is already gone (mesdispatch.asm:1876).
        Set(state, item.Flag);
        return granted;
    }

    /// <summary><c>RemoveItemFlag</c>: puts a floor item back (<c>RESET_DECOY_BOMB</c> clears flag <c>$31</c>, macrodefines_8.asm:2).</summary>
    public static void RefillNonChestItem(BattleState state, ImmutableArray<MapItem> otherItems, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(state);
        var item = GetNonChestItem(otherItems, x, y);
        // With no floor item at the cell, the flags stay untouched.
        if (item is not null) Clear(state, item.Flag);
    }

    /// <summary>CheckMapWarpEvent mode 1: where the party warps to on contact with a cell.</summary>
    /// <remarks>
    /// The first warp whose trigger matches the cell wins; a warp without a trigger coordinate
    /// matches on that axis.
    /// </remarks>
    public static void WarpIfSetAtPoint(FieldState field, ImmutableArray<MapWarpEvent> warps, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(field);
        // x and y are in units and the division gives the cell, e.g. 1152 / 384 = 3.
        int pixelX = x / UnitsPerCell;
        int pixelY = y / UnitsPerCell;

        foreach (var warp in warps)
        {
            // A null trigger on an axis never rejects, so a warp with neither coordinate matches
            // every cell.
            if (warp.TriggerX is { } triggerX && triggerX != pixelX) continue;
            if (warp.TriggerY is { } triggerY && triggerY != pixelY) continue;

            // A missing destination field becomes -1. With no match, PendingEvent keeps whatever
            // it held.
            field.PendingEvent = new MapEvent(MapEventKind.Warp, warp.Map ?? -1, warp.DestX ?? -1, warp.DestY ?? -1, warp.Facing ?? -1, warp.Scroll);
            break;
        }
    }

    /// <summary>CheckArea: inspects the square in front of the player and finds whatever is there (explorationfunctions_2.asm:281-417).</summary>
    /// <remarks>
    /// Searching a chest opens the chest (<see cref="OpenChest"/>); any other container hands over the
    /// floor item at the cell (<see cref="CheckNonChestItem"/>). When nobody can take the item, the
    /// chest closes again and the floor item goes back.
    /// </remarks>
    /// <param name="source">From the field menu an empty search returns <c>-1</c>; otherwise it returns <c>0</c>.</param>
    public static AreaSearch CheckArea(FieldState field, BattleState state, ImmutableArray<ChestBlock> chests, ImmutableArray<MapItem> otherItems, AreaDescriptionSection? areaDescriptions, SearchSource source)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(state);

        // The entity name is cleared before the scan.
        field.DialogueNames[0] = 0;

        var player = PlayerOf(field);
        int facing = player.Facing & FacingMask;
        // This is the cell after any counter run has been skipped. FacingTarget throws if that
        // walk leaves the 64x64 layout.
        var (x, y, _, _) = FacingTarget(field, player, facing);

        // Only these five triggers can be searched; every other trigger falls through to the area
        // descriptions.
        var finding = CellOf(field, x, y).Trigger switch
        {
            MapCellTrigger.Chest => SearchFinding.Chest,
            MapCellTrigger.Vase => SearchFinding.Vase,
            MapCellTrigger.Barrel => SearchFinding.Barrel,
            MapCellTrigger.Bookshelf => SearchFinding.Bookshelf,
            MapCellTrigger.Searchable => SearchFinding.Searchable,
            _ => SearchFinding.Nothing,
        };

        if (finding == SearchFinding.Nothing)
        {
            MapSetupAreaDescription? described = null;
            // A missing description section acts as an empty list.
            foreach (var entry in areaDescriptions?.Entries ?? ImmutableArray<MapSetupAreaDescription>.Empty)
            {
                if (entry.X != x || entry.Y != y) continue;

                // Mode 0 cells are always read; the other modes only from the field menu (:389-396).
                if (entry.Mode != AreaDescriptionMode.InspectOnly && source != SearchSource.FieldMenu) continue;

                described = entry;
                break; // AreaDescriptionPointersRD breaks at the first match
            }

            // An empty search returns -1 from the field menu and 0 otherwise. A matched
            // description always returns -1 and hands nothing over.
            return described is null
                ? new AreaSearch(SearchFinding.Nothing, Return: source == SearchSource.FieldMenu ? KeepCurrent : 0, X: x, Y: y)
                : new AreaSearch(SearchFinding.AreaDescription, Receiver: -1, Return: KeepCurrent, X: x, Y: y);
        }

        // A Chest cell with no chest entry yields KeepCurrent (-1), which the next check treats
        // like an empty container.
        int found = finding == SearchFinding.Chest
            ? OpenChest(field, state, chests, x, y) ?? KeepCurrent
            : CheckNonChestItem(state, otherItems, x, y);

        // Any value whose low seven bits are all set counts as empty. That covers ItemNothing
        // itself and also -1, since -1 & 0x7F = 0x7F.
        if ((found & ItemNothing) == ItemNothing)
        {
            return new AreaSearch(finding, Receiver: KeepCurrent, Return: KeepCurrent, X: x, Y: y);
        }

        // Indices from 0x80 up are gold. The amount index is found - 0x80 + 1, so 0x80 is amount
        // 1.
        if (found >= GoldChestStart)
        {
            throw new NotSupportedException($"the container at ({x},{y}) holds gold amount {found - GoldChestStart + 1} (GetChestGoldAmount, explorationfunctions_0.asm:250-262 reads table_ChestGoldAmounts, data/stats/items/chestgoldamounts.asm:4, which SF2.Import does not import)");
        }

        field.DialogueNames[1] = found;
        // Receive can undo the search: with the party full, it closes the chest and puts the floor
        // item back.
        int receiver = Receive(state, field, found, chests, otherItems, x, y);
        return new AreaSearch(finding, found, receiver, X: x, Y: y);
    }

    /// <param name="otherItems">The floor items; the one at the cell goes back when the whole party is full.</param>
    /// <returns>The slot that received the item, or <c>-1</c> when the party was full.</returns>
    private static int Receive(BattleState state, FieldState field, int item, ImmutableArray<ChestBlock> chests, ImmutableArray<MapItem> otherItems, int x, int y)
    {
        // Slot 0 is tried first, and without the flag check the other combatants need.
        if (HeldItems(state, 0) < ItemSlots)
        {
            Inventory.AddItem(state, 0, item);
            return 0;
        }

        // Combatants 1 to 29 are tried in order. Each is tried only when the game flag with its
        // own number is set and it holds fewer than four items, and the first such combatant
        // receives the item.
        for (int combatant = 1; combatant < 30; combatant++)
        {
            if (!Check(state, combatant) || HeldItems(state, combatant) >= ItemSlots) continue;

            Inventory.AddItem(state, combatant, item);
            field.DialogueNames[2] = combatant;
            return combatant;
        }

        // Nobody can take the item: the chest closes and the floor item goes back.
        CloseChest(field, state, chests, x, y);
        // Each of these two calls does nothing where no entry of its kind sits at the cell, so
        // chest cells and floor item cells can share this path.
        RefillNonChestItem(state, otherItems, x, y);
        // Resets the same name slot that CheckArea clears at its start.
        field.DialogueNames[0] = 0;
        return KeepCurrent;
    }

    /// <summary><c>ItemGetRescue_Start</c>: how many slots the combatant's four item words occupy, empty slots not counted.</summary>
    private static int HeldItems(BattleState state, int combatant)
    {
        var member = BattlefieldGrid.CombatantAt(state, combatant);
        int held = 0;
        // The chest bit is masked off first, so 0x7F and 0xFF both count as empty.
        foreach (var slot in member.Items) if ((slot.Item & ItemEntryMask) != ItemNothing) held++;
        return held;
    }

    /// <summary>The party leader's entity, or a refusal when the leader is off the map (AreaCheck's MoveEntityToNextGridPos needs it on the map).</summary>
    private static FieldEntity PlayerOf(FieldState field)
    {
        var player = field.Entities[PlayerEntity];
        if (!player.Present)
        {
            throw new NotSupportedException("entity 0 is not on the map, so there is no player for the probe (WaitForEvent makes entity 0 the controlled one, explorationfunctions_2.asm:181-187)");
        }
        return player;
    }

    /// <remarks>
    /// explorationfunctions_1.asm:362: the cell one step ahead of the player and its point. While that
    /// cell is a counter, the target moves on by further whole steps, so all values are then those of
    /// the cell beyond the counter run.
    /// </remarks>
    private static (int X, int Y, int PixelX, int PixelY) FacingTarget(FieldState field, FieldEntity player, int facing)
    {
        var (offsetX, offsetY) = FacingOffset(facing);
        // For example, a player at (5,7) facing 0 gives the point (2304, 2688), which is cell
        // (6,7).
        int pixelX = (player.X * UnitsPerCell) + offsetX;
        int pixelY = (player.Y * UnitsPerCell) + offsetY;

        // Counters are reached across.
        while (CellOf(field, pixelX / UnitsPerCell, pixelY / UnitsPerCell).Trigger == MapCellTrigger.Counter)
        {
            // Whole steps only, so the point stays on a cell boundary. A counter run that reaches
            // the layout edge ends in the exception from CellOf rather than an endless loop.
            pixelX += offsetX;
            pixelY += offsetY;
        }
        // Both forms are returned: cells for layout lookups, and units for the distance test in
        // GetActivatedEntity.
        return (pixelX / UnitsPerCell, pixelY / UnitsPerCell, pixelX, pixelY);
    }

    /// <summary>A collision cell, refusing anything the layout does not hold (the ROM reads other work RAM there).</summary>
    private static MapCellInfo CellOf(FieldState field, int x, int y)
    {
        // The uint cast turns a negative coordinate into a large value, so one comparison rejects
        // both sides.
        if ((uint)x >= MapSize || (uint)y >= MapSize)
        {
            throw new NotSupportedException($"the cell ({x},{y}) is outside the {MapSize}x{MapSize} layout (the ROM reads other work RAM there)");
        }
        // The layout is row-major: cell (3,2) is index 2*64+3 = 131.
        return field.Layout[(y * MapSize) + x];
    }

    /// <summary>Writes one collision cell.</summary>
    private static void SetCell(FieldState field, int x, int y, MapCellInfo cell)
    {
        // The index is only used once the bounds check has passed.
        int index = (y * MapSize) + x;
        if ((uint)x >= MapSize || (uint)y >= MapSize)
        {
            throw new NotSupportedException($"the cell ({x},{y}) is outside the {MapSize}x{MapSize} layout (the ROM writes other work RAM there)");
        }
        field.Layout[index] = cell;
    }

    /// <summary>A chest's closed collision cell: impassable ($1), CELL_CHEST ($A).</summary>
    private static readonly MapCellInfo ClosedChestCell = new(1, MapCellPassage.Blocked, MapCellTrigger.Chest);

    /// <summary>The same chest once opened: passage value $2 (the chest map code's altered collision cell).</summary>
    private static readonly MapCellInfo OpenChestCell = new(2, MapCellPassage.Blocked, MapCellTrigger.Chest);
}

/// <summary>The field entity the player is facing (GetActivatedEntity).</summary>
/// <param name="Entity">The activated field entity.</param>
/// <param name="Facing">The activated entity's own facing.</param>
/// <param name="PlayerFacing">The player's facing as read from its entity variable, so 0..3.</param>
public sealed record ActivatedEntity(int Entity, int Facing, int PlayerFacing);

/// <summary>The item lying at a cell (GetItem / GetItemChest).</summary>
/// <param name="X">The cell's column.</param>
/// <param name="Y">The cell's row.</param>
/// <param name="Flag">The replenish flag.</param>
/// <param name="Item">The item index.</param>
public sealed record ItemLookup(int X, int Y, int Flag, int Item);

/// <summary>The result of inspecting the square in front of the player (CheckArea).</summary>
/// <param name="Found">What the cell held.</param>
/// <param name="Item">The item found, or <c>-1</c> when nothing was handed over.</param>
/// <param name="Receiver">Who received the item: a party slot, or <c>-1</c> when nobody did.</param>
/// <param name="Return">
/// The value <c>CheckArea</c> returns: <c>-1</c> keeps the current dialog; an empty search outside the
/// field menu returns <c>0</c>.
/// </param>
/// <param name="X">The cell examined.</param>
/// <param name="Y">The cell examined.</param>
public sealed record AreaSearch(SearchFinding Found, int Item = -1, int Receiver = -1, int Return = -1, int X = 0, int Y = 0);
