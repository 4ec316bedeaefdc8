using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

/// <summary>Writers for the magic, item and equip selection windows.</summary>
public static class SelectionWindows
{
  /// <summary>The pixel positions of the equip window's level box selector.</summary>
  public const int LevelBoxX = 20 * 8 + 4;
  /// <summary>
  /// A tile column or row times eight, plus four: row 23 gives pixel 188.
  /// </summary>
  public const int LevelBoxY = 23 * 8 + 4;
  public const int LevelBoxSecondX = 23 * 8 + 4;

  /// <summary>
  /// The magic description: the panel, the spell name from x=9, y=2, its
  /// level indicator below it and the MP cost.
  /// </summary>
  public static TileWindow Magic(BattleSelectionGraphics sel, string name,
      int maxLevel, int shownLevel, int mpCost)
  {
    var win = Blank(sel.MagicLayout);
    win.Write(9, 2, name);
    var indicator = sel.SpellLevelIndicator(maxLevel, shownLevel);
    // The indicator is laid out one tile per column on row 3, under the name.
    for (var i = 0; i < indicator.Length; i++) win.Put(9 + i, 3, indicator[i]);
    win.Number(12, 4, mpCost, 3);
    return win;
  }

  /// <summary>The item description: panel, name from x=9, y=2, and "Equipped" or not.</summary>
  public static TileWindow Item(BattleSelectionGraphics sel, string name, bool equipped)
  {
    var win = Blank(sel.ItemLayout);
    win.Write(9, 2, name);
    // Only an equipped item gets this line; otherwise row 4 keeps the panel's tiles.
    if (equipped) win.Write(9, 4, @"\Equipped", maxChars: 10);
    return win;
  }

  /// <summary>The description window shown when the list holds no entry.</summary>
  public static TileWindow Nothing(BattleSelectionGraphics sel)
  {
    var win = Blank(sel.ItemLayout);
    win.Write(9, 3, @"\Nothing", maxChars: 10);
    return win;
  }

  /// <summary>
  /// The four list icons composed into the menu's tiles; the chosen one is
  /// highlighted when <paramref name="highlighted"/> is set.
  /// </summary>
  public static TileSet IconTiles(BattleSelectionGraphics sel, IconGraphics icons,
      int[] iconNumbers, int chosen, bool highlighted)
    => sel.ComposeMenuTiles(
        icons.Icon(iconNumbers[0], highlighted && 0 == chosen),
        icons.Icon(iconNumbers[1], highlighted && 1 == chosen),
        icons.Icon(iconNumbers[2], highlighted && 2 == chosen),
        icons.Icon(iconNumbers[3], highlighted && 3 == chosen));

  // A description window starts from the panel layout, leaving out its
  // empty tiles.
  static TileWindow Blank(System.Collections.Immutable.ImmutableArray<MapTile> layout)
  {
    var win = new TileWindow(18, 6);
    for (var y = 0; y < 6; y++)
      for (var x = 0; x < 18; x++)
      {
        // The layout is read row by row and needs at least 108 entries (18 by 6).
        var tile = layout[y * 18 + x];
        // Cells with tile 0 and no priority are left unwritten, unlike a full layout copy.
        if (tile.TileIndex != 0 || tile.Priority) win.Put(x, y, tile);
      }
    return win;
  }

  /// <summary>
  /// Word-wraps a text to the given width, breaking at spaces only when a
  /// word would pass the limit.
  /// </summary>
  public static System.Collections.Generic.List<string> Wrap(string text, int width)
  {
    var lines = new System.Collections.Generic.List<string>();
    var line = "";
    // Runs of spaces collapse, and empty or all-space text gives no lines.
    foreach (var word in text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
    {
      // The first word on a line is always taken, so a word longer than the width stands alone on
      // an over-long line.
      if (line.Length > 0 && line.Length + 1 + word.Length > width)
      {
        lines.Add(line);
        line = word;
      }
      else line = line.Length == 0 ? word : line + " " + word;
    }
    if (line.Length > 0) lines.Add(line);
    return lines;
  }
}
