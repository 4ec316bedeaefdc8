using System;
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

/// <summary>Draws one member screen.</summary>
public static class MemberScreen
{
  /// <summary>Supplies the image for an icon slot.</summary>
  public static Func<IconSlot, IndexedImage>? IconSource { get; set; }
  public const int StatusX = 10, StatusY = 1;
  public const int PortraitX = 2, PortraitY = 1;
  public const int KillDefeatX = 2, KillDefeatY = 11;
  public const int GoldX = KillDefeatX, GoldY = 23;
  public const int ListX = KillDefeatX, ListY = 14;
  public const int ListWidth = 29, ListHeight = 13;
  public const int SummaryWidth = 21, SummaryHeight = 13;
  public const int ListRows = 5;
  public const int ListPages = 2;
  const int SpaceTile = 32;

  // Each status effect with its two tiles, in drawing order.
  static readonly (System.Func<StatusEffects, bool> Set, int A, int B)[] Effects =
  [
    (s => s.Curse, 236, 237), (s => s.Poison, 232, 233),
    (s => s.Muddle != 0, 226, 227), (s => s.Silence != 0, 228, 229),
    (s => s.Stun, 234, 235), (s => s.Sleep != 0, 230, 231),
    (s => s.AttackUp != 0, 161, 162), (s => s.Boost != 0, 163, 164),
    (s => s.Slow != 0, 221, 223),
  ];

  // A member's page starts as the window's own frame and grid.
  static void Copy(TileWindow win, System.Collections.Immutable.ImmutableArray<MapTile> layout)
  {
    // Every cell is overwritten, zero tiles included; the layout needs Width times Height entries,
    // row by row.
    for (var y = 0; y < win.Height; y++)
      for (var x = 0; x < win.Width; x++)
        win.Put(x, y, layout[y * win.Width + x]);
  }

  // Writes the active effects leftwards from (x, y), two tiles each; when
  // the cell two columns back is not blank, the next effect starts a new row.
  static void WriteStatusEffects(TileWindow win, StatusEffects status, int x, int y)
  {
    var first = x;
    foreach (var (set, a, b) in Effects)
    {
      if (!set(status)) continue;
      win.Put(x, y, a);
      win.Put(x + 1, y, b);
      // Effects run right to left, so the order of Effects decides which effects sit nearest the
      // right edge.
      x -= 2;
      // The cell checked is where the next effect would go; if it is not blank, for instance
      // because the name reaches it, the next effect goes to the start column one row down.
      if (win[x, y] is { TileIndex: SpaceTile }) continue;   // still blank
      x = first; y++;
    }
  }

  /// <summary>PlyMenuDrw1: the stats page of the member on top.</summary>
  /// <remarks>
  /// Numbers of 100 and above are left out; a member who is not an ally
  /// shows "N/A" for level and experience and no class name.
  /// </remarks>
  public static MemberWindow Status(MemberScreenSource src, Combatant c)
  {
    var win = new TileWindow(SummaryWidth, 26);
    // A value of 100 or more is not written, so the layout's own tiles show instead.
    void Stat(int value, int sx, int sy) { if (value < 100) win.WriteNumber(sx, sy, value, 2); }

    Copy(win, src.Layouts.StatusWindow);
    var icons = new List<IconSlot>();
    var isAlly = src.IsAlly(c);
    var nameX = 1;
    if (isAlly) nameX = win.Write(nameX, 1, src.ClassName(c)) + 1;
    win.Write(nameX, 1, src.NameOf(c));
    // This must follow the name, because the blank test reads the tiles the name left.
    WriteStatusEffects(win, c.Status, 18, 1);

    Stat(c.Hp, 5, 5);
    Stat(c.HpMax, 8, 5);
    Stat(c.Mp, 5, 7);
    Stat(c.MpMax, 8, 7);
    if (isAlly)
    {
      // Level and experience skip the 100 check, so 105 shows as "05".
      win.WriteNumber(8, 3, c.Level, 2);
      win.WriteNumber(8, 9, c.Exp, 2);
    }
    else
    {
      win.Write(7, 3, "N/A");
      win.Write(7, 9, "N/A");
    }
    Stat(c.Attack.Current, 17, 3);
    Stat(c.Defense.Current, 17, 5);
    // Only the low seven bits count, so agility shows as 0 to 127.
    Stat(c.Agility.Current & 0x7f, 17, 7);
    Stat(c.Move.Current, 17, 9);

    var magicY = 13;
    var spells = 0;
    foreach (var slot in c.Spells)
    {
      // Spell 63 ends the list; slots after it are never shown.
      if (slot.Spell == 63) break;
      // Spells for which SpellAffectedBySilence is false are skipped and take no row.
      if (!src.SpellAffectedBySilence(slot)) continue;
      icons.Add(new IconSlot(1, magicY, IconKind.Spell, slot.Spell, false));
      win.Write(3, magicY, src.SpellName(slot.Spell));
      // There are six indicator tiles per level, with level 1 at index 0; a level below 1 would
      // read before the table.
      for (var i = 0; i < 6; i++)
        win.Put(3 + i, magicY + 2, src.Layouts.SpellLevelIndicators[(slot.Level - 1) * 6 + i]);
      // Each spell takes three rows: the name, then the indicator two rows below it.
      magicY += 3; spells++;
    }
    if (spells == 0) RomText.Write(win, 2, ListY, @"\Nothing");

    var itemY = 13;
    if (c.Items.Count(i => i.Item != 127) == 0)
      RomText.Write(win, KillDefeatY, ListY, @"\Nothing");
    foreach (var slot in c.Items)
    {
      // Item 127 ends the list in the same way.
      if (slot.Item == 127) break;
      icons.Add(new IconSlot(10, itemY, IconKind.Item, slot.Item, slot.Broken));
      win.Write(12, itemY, src.ItemName(slot.Item));
      if (slot.Equipped) win.Write(12, itemY + 2, @"\Equipped");
      itemY += 3;
    }

    // The jewel line is only for the ally at index 0, and the second jewel also needs flag 0x181.
    if (isAlly && c.Index == 0 && src.Flag(0x180))
    {
      win.Write(1, 21, "JEWEL");
      icons.Add(new IconSlot(1, 22, IconKind.Jewel, 0, false));
      if (src.Flag(0x181))
      {
        icons.Add(new IconSlot(3, 22, IconKind.Jewel, 1, false));
        win.Put(6, 21, 0x53);
      }
    }
    return new MemberWindow(win, icons);
  }

  /// <summary>MenuPlayerKillDefDrw: kills above defeats, six digits each.</summary>
  public static TileWindow KillDefeat(MemberScreenSource src, Combatant c)
  {
    var win = new TileWindow(KillDefeatY - 3, 12);   // 8x12
    Copy(win, src.Layouts.KillDefeatWindow);
    if (src.IsAlly(c))
    {
      // Null counts print as 0; a non-ally keeps the bare layout.
      win.WriteNumber(1, 7, c.Kills ?? 0, 6);
      win.WriteNumber(1, 10, c.Defeats ?? 0, 6);
    }
    return win;
  }

  /// <summary>MenuDoPartyDrw3: the gold window.</summary>
  public static TileWindow Gold(MemberScreenSource src)
  {
    var win = new TileWindow(KillDefeatY - 3, 4);    // 8x4
    Copy(win, src.Layouts.GoldWindow);
    // With six digits, gold of a million or more loses its leading digits.
    win.WriteNumber(1, 2, src.Gold, 6);
    return win;
  }

  /// <summary>The portrait window, copied from its layout.</summary>
  public static TileWindow PortraitWindow(MemberScreenSource src)
  {
    var win = new TileWindow(8, 10);
    Copy(win, src.Layouts.PortraitWindow);
    return win;
  }

  /// <summary>
  /// The member list: a header line, then up to five members two lines apart.
  /// Members in the battle party carry a marker; a member with no HP left is
  /// written in the orange glyph set.
  /// </summary>
  public static TileWindow List(MemberScreenSource src, IReadOnlyList<Combatant> members,
      int first, int page, Func<Combatant, bool>? inBattleParty = null)
  {
    var win = new TileWindow(ListWidth, ListHeight);
    win.Frame();
    RomText.Write(win, 2, 1, page == 0 ? "NAME    CLASS     LEV EXP" : "NAME    HP MP AT DF AG MV");
    // Rows stop at five or at the end of members, whichever comes first.
    for (var row = 0; row < ListRows && first + row < members.Count; row++)
    {
      var c = members[first + row];
      var y = 3 + 2 * row;
      // With no inBattleParty given, every member carries the marker.
      if (inBattleParty?.Invoke(c) ?? true) win.Put(1, y, 0xb0);
      // maxChars 7 counts control codes too; a member at zero HP is drawn in orange.
      RomText.Write(win, 2, y, src.NameOf(c), orange: c.Hp == 0, maxChars: 7);
      if (page == 0)
      {
        RomText.Write(win, 10, y, src.ClassName(c));
        win.WriteNumber(21, y, c.Level, 2);
        win.WriteNumber(25, y, c.Exp, 2);
      }
      else
      {
        RomText.WriteStat(win, 10, y, c.Hp, 2);
        RomText.WriteStat(win, 13, y, c.Mp, 2);
        RomText.WriteStat(win, 16, y, c.Attack.Current, 2);
        RomText.WriteStat(win, 19, y, c.Defense.Current, 2);
        RomText.WriteStat(win, 22, y, c.Agility.Current & 0x7f, 2);
        RomText.WriteStat(win, 25, y, c.Move.Current, 2);
      }
    }
    return win;
  }

  /// <summary>
  /// MenuPlayerPrtWpt1: name, class, marker and level, the status effects,
  /// the spells with their level and the items, the equipped ones marked.
  /// </summary>
  public static MemberWindow Summary(MemberScreenSource src, Combatant c)
  {
    var win = new TileWindow(SummaryWidth, 13);
    win.Frame();
    var x = RomText.Write(win, 1, 1, src.NameOf(c)) + 1;
    x = RomText.Write(win, x, 1, src.ClassName(c)) + 1;
    win.Put(x++, 1, 0x4c);
    // One digit is used below level 10 and two otherwise, so level 100 would show as "00".
    win.WriteNumber(x, 1, c.Level, c.Level >= 10 ? 2 : 1);
    WriteStatusEffects(win, c.Status, 18, 1);
    RomText.Write(win, 1, 3, "MAGIC     ITEM");

    // Spells and items both start at row 4 and take two rows each, spells from column 2 and items
    // from column 12.
    var y = 4; var spells = 0;
    foreach (var slot in c.Spells)
    {
      if (slot.Spell == 63) break;
      RomText.Write(win, 2, y, src.SpellName(slot.Spell));
      var end = RomText.Write(win, 2 + 1, y + 1, "Level ");
      win.WriteNumber(end, y + 1, slot.Level, 1);
      y += 2; spells++;
    }
    if (spells == 0) RomText.Write(win, 2, 4, @"\Nothing");

    var items = 0;
    y = 4;
    foreach (var slot in c.Items)
    {
      if (slot.Item == 127) break;
      RomText.Write(win, 12, y, src.ItemName(slot.Item));
      // The marker sits one column left of the item name.
      if (slot.Equipped) win.Put(11, y, 0xb1);
      y += 2; items++;
    }
    if (items == 0) RomText.Write(win, 12, 4, @"\Nothing");
    return new MemberWindow(win, []);
  }
}
