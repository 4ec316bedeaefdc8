using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using SF2.Core.Battle;
using SF2.Core.Data.Graphics;
using SF2.Host.Battle;

namespace SF2.Host.Services;

/// <summary>The service screens' windows.</summary>
public static class ServiceWindows
{
    public const int DialogueWidth = 29;
    public const int DialogueHeight = 8;

    /// <summary>DisplayShopInventory's window, composed once per shop: the
    /// inventory layout's non-empty cells (ShopGfxInventory). Empty cells are
    /// left unwritten.</summary>
    public static TileWindow ShopInventory(ShopScreenGraphics graphics)
    {
        // The layout is read row-major, 27 cells to a row, so cell 30 lands at column 3, row 1. A
        // cell with tile 0 and no priority is skipped, which leaves that position unwritten.
        TileWindow window = new(27, 6);
        for (int cell = 0; cell < graphics.InventoryLayout.Length; cell++)
        {
            MapTile tile = graphics.InventoryLayout[cell];
            if (tile.TileIndex != 0 || tile.Priority)
                window.Put(cell % 27, cell / 27, tile);
        }
        return window;
    }

    /// <summary>
    /// The item square's 6 cells of ten tiles each: the item icon's six
    /// tiles with their corners cleared, then the blank price tag's four
    /// tiles with the price's last five digits drawn on, leading zeros left
    /// blank.
    /// </summary>
    public static TileSet ShopCells(ShopScreenGraphics graphics, IconGraphics icons,
        IReadOnlyList<int> items, int first, Func<int, int> price)
    {
        // This holds 60 tiles of 64 one-byte pixels: six cells of ten tiles each, six for the icon
        // and four for the tag. Cells past the end of items keep the fill value throughout.
        byte[] cells = new byte[960 * 4];
        Array.Fill(cells, (byte)15);
        for (int cell = 0; cell < 6; cell++)
        {
            int tile = cell * 10;
            if (first + cell >= items.Count)
                continue;
            IndexedImage icon = icons.ItemIcon(items[first + cell], highlighted: false);
            // The icon is 16 by 24 pixels, cut into tiles two across and three down, so sub 3 is
            // the right tile of the middle row.
            for (int sub = 0; sub < 6; sub++)
            {
                int tileX = sub % 2, tileY = sub / 2;
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        cells[(tile + sub) * 64 + y * 8 + x]
                            = icon.Pixels[(tileY * 8 + y) * 16 + tileX * 8 + x];
            }
            // Each corner pixel of the icon is mapped to its tile and pixel; for example, (15, 23)
            // is pixel 63 of tile 5.
            foreach ((int x, int y) in new[] { (0, 0), (15, 0), (0, 23), (15, 23) })
                cells[(tile + y / 8 * 2 + x / 8) * 64 + y % 8 * 8 + x % 8] = 15;
            for (int block = 0; block < 4; block++)
                graphics.PriceTagBlank.Tile(block).CopyTo(cells.AsSpan((tile + 6 + block) * 64));
            int cost = price(items[first + cell]);
            // Leading zeros become spaces, except the last digit, so a price of 0 still shows 0.
            // Only the last five of the ten digits are drawn: 1200 shows as " 1200", and 123456
            // shows as 23456.
            char[] digits = cost.ToString("D10", System.Globalization.CultureInfo.InvariantCulture).ToCharArray();
            for (int i = 0; i < digits.Length - 1 && digits[i] == '0'; i++)
                digits[i] = ' ';
            string s = new(digits);
            string shown = s[5..];
            for (int i = 0; i < 5; i++)
            {
                if (shown[i] == ' ') continue;
                int digit = shown[i] - '0';
                for (int x = 0; x < 5; x++)
                {
                    // column / 4 is a pixel row across the tag's four tiles, taken as 32 rows.
                    // Digit i takes rows 5 + 5i to 9 + 5i, so the fifth digit ends at row 29.
                    int column = 20 + 20 * i + 4 * x;
                    int row = column / 32, subBlock = column % 32 / 4;
                    for (int half = 0; half < 4; half++)
                    {
                        // Each glyph is 20 bytes, four per row, and each byte holds two pixels
                        // with the high nibble first.
                        byte pair = graphics.PriceTagDigits[digit * 20 + 4 * x + half];
                        cells[(tile + 6 + row) * 64 + subBlock * 8 + half * 2] = (byte)(pair >> 4);
                        cells[(tile + 6 + row) * 64 + subBlock * 8 + half * 2 + 1] = (byte)(pair & 15);
                    }
                }
            }
        }
        return new TileSet(ImmutableCollectionsMarshal.AsImmutableArray(cells.ToArray()));
    }

    /// <summary>ShopGfxItemNameAndPriceWin - frame, item name and price.</summary>
    public static TileWindow ItemNameAndPrice(string name, int price)
    {
        TileWindow window = new(10, 5);
        window.Frame();
        RomText.Write(window, 1, 1, name, false, int.MaxValue);
        // Five digits starting at column 4 fill columns 4 to 8, the last column inside the frame
        // of a 10-wide window.
        RomText.WriteNumber(window, 4, 3, price, 5);
        return window;
    }

    /// <summary>ShopGfxGoldBoxFrame - the 7-digit treasury, frame and 'GOLD'.</summary>
    public static TileWindow Gold(uint gold)
    {
        TileWindow window = new(9, 4);
        window.Frame();
        RomText.Write(window, 1, 1, "GOLD", false, int.MaxValue);
        // Seven digits starting at column 1 fill the inside of the 9-wide window up to the right
        // frame.
        RomText.WriteNumber(window, 1, 2, gold, 7);
        return window;
    }

    /// <summary>The Depart prompt's diamond box - the battle menu's own device.</summary>
    public static TileWindow Diamond(BattleUiGraphics ui, string label) => BattleWindows.Diamond(ui, label);

    /// <summary>
    /// The yes/no box: the prompt window's non-empty tiles, and the word on
    /// row 1.
    /// </summary>
    public static TileWindow YesNo(YesNoPromptGraphics graphics, bool yesChosen, bool noChosen, int chosenFrame)
    {
        TileWindow window = new(14, 3);
        for (int i = 0; i < graphics.Window.Length; i++)
        {
            MapTile tile = graphics.Window[i];
            if (tile.TileIndex != 0 || tile.Priority)
                window.Put(i % 14, i / 14, graphics.Window[i]);
        }
        // "No " is padded to the same three-cell width as "Yes".
        RomText.Write(window, 10, 1, yesChosen ? "Yes" : "No ", false, int.MaxValue);
        return window;
    }

    /// <summary>The two faces' tiles - the yes face, then the no face, each
    /// at its chosen frame when chosen.</summary>
    public static TileSet YesNoFaces(YesNoPromptGraphics graphics, bool yesChosen, bool noChosen,
        int chosenFrame)
    {
        // Frames are nine tiles apart, and the no face starts at frame 2. With no chosen at frame
        // 1, the tiles read are 27 to 35.
        int yesTile = yesChosen ? chosenFrame : 0;
        int noTile = noChosen ? 2 + chosenFrame : 2;
        // Capacity is exactly 18 tiles of 64 bytes, and MoveToImmutable throws unless every face
        // tile adds exactly 64 bytes.
        ImmutableArray<byte>.Builder bytes = ImmutableArray.CreateBuilder<byte>(18 * 64);
        for (int i = 0; i < 9; i++) bytes.AddRange(graphics.Faces.Tile(yesTile * 9 + i).ToArray());
        for (int i = 0; i < 9; i++) bytes.AddRange(graphics.Faces.Tile(noTile * 9 + i).ToArray());
        return new TileSet(bytes.MoveToImmutable());
    }

    /// <summary>
    /// PrintReadiedAndSpareItemWindow's grid - the frame of a 21-by-13 field, the
    /// name and class and level up top, "- ITEM -", then one line per item slot
    /// that is not NONE: the name, with a hand beside the equipped one.
    /// </summary>
    public static TileWindow MemberItemSummary(MemberScreenSource source, Combatant who)
    {
        TileWindow window = new(21, 13);
        window.Frame();
        // Name, class and level share one line, each starting one column after the end returned
        // for the previous text.
        int x = RomText.Write(window, 1, 1, source.NameOf(who), false, int.MaxValue) + 1;
        x = RomText.Write(window, x, 1, source.ClassName(who), false, int.MaxValue) + 1;
        window.Put(x++, 1, 76, false);
        RomText.WriteNumber(window, x, 1, who.Level, who.Level >= 10 ? 2 : 1);
        RomText.Write(window, 2, 3, "- ITEM -", false, int.MaxValue);
        // Items go on every other row from row 4, so rows 4, 6, 8 and 10 sit above the bottom
        // frame at row 12.
        int y = 4;
        // A NONE slot ends the list - later slots are unreachable.
        int count = 0;
        foreach (ItemSlot slot in who.Items)
        {
            if (slot.Item == 127) break;
            RomText.Write(window, 12, y, source.ItemName(slot.Item), false, int.MaxValue);
            if (slot.Equipped) window.Put(11, y, 177, false);
            y += 2;
            count++;
        }
        // When no item comes before a NONE slot, the empty marker takes the first item row.
        if (count == 0) RomText.Write(window, 12, 4, "\\Nothing", false, int.MaxValue);
        return window;
    }
}
