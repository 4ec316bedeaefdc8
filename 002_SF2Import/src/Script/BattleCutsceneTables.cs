namespace SF2.Import.Script;

/// <summary>
/// Cutscene script tables that following references through the scripts cannot reach.
///
/// Each relative table holds <see cref="Slots"/> signed 16-bit offsets, each taken from the table's
/// own base address. The region-activated table holds 8-byte records ending at a 0xFFFF word; a
/// record's first two bytes identify it and an absolute script pointer sits at offset 4.
/// </summary>
public static class BattleCutsceneTables
{
    public const int Slots = 48;

    public const uint BeforeBattle = 0x47A88;
    public const uint BattleStart = 0x47B2C;
    public const uint EnemyDefeated = 0x47BE8;
    public const uint AfterBattle = 0x47CF4;

    public const uint RegionActivated = 0x47EC8;

    public const uint EmptyScript = 0x47A4E;

    public static IReadOnlyList<(string Name, uint Address)> RelativeTables { get; } =
    [
        (nameof(BeforeBattle), BeforeBattle),
        (nameof(BattleStart), BattleStart),
        (nameof(EnemyDefeated), EnemyDefeated),
        (nameof(AfterBattle), AfterBattle),
    ];

    public static IReadOnlyList<(string Label, uint Address)> Entries(RomImage rom)
    {
        var list = new List<(string, uint)>();
        foreach (var (name, table) in RelativeTables)
            for (var i = 0; i < Slots; i++)
                list.Add(($"{name}/{i}", (uint)(table + (short)rom.U16(table + (uint)(i * 2)))));

        // Only a 0xFFFF first word ends the scan. The label carries the record's two identifying
        // bytes.
        for (var p = RegionActivated; rom.U16(p) != 0xFFFF; p += 8)
            list.Add(($"RegionActivated/{rom.U8(p)}/{rom.U8(p + 1)}", rom.U32(p + 4)));

        return list;
    }
}
