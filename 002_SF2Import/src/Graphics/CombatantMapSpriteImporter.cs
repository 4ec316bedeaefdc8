using System.Collections.Immutable;
using System.IO;
using System.Text;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Extracts the per-combatant battle map sprite indices (allies at ROM <c>$044A5E</c>,
/// enemies at <c>$044AA4</c>) and the enemy names.
/// </summary>
public static class CombatantMapSpriteImporter
{
    /// <summary>One byte per ally.</summary>
    public const uint AllyTable = 0x044A5E;

    public const int AllyCount = 30;

    /// <summary>One byte per enemy.</summary>
    public const uint EnemyTable = 0x044AA4;

    public const int EnemyCount = 166;

    public static CombatantMapSprites Import(RomImage rom)
    {
        var allies = rom.Slice(AllyTable, AllyCount).ToImmutableArray();
        var enemies = rom.Slice(EnemyTable, EnemyCount).ToImmutableArray();
        // The free indices between the two sprite pools have no art, so their
        // presence here means the table is being read misaligned.
        foreach (var (table, bytes) in new[] { ("ally", allies), ("enemy", enemies) })
        {
            for (var i = 0; i < bytes.Length; i++)
            {
                // Only 237, 238 and 239 are rejected; 236 and 240 pass.
                if (bytes[i] is > 236 and < 240)
                {
                    throw new System.IO.InvalidDataException(
                        $"{table} map sprite table entry {i} is {bytes[i]}, " +
                        "an unused free slot without art.");
                }
            }
        }

        return new(allies, enemies);
    }

    /// <summary>
    /// The pointer to <c>table_EnemyNames</c>: each name is prefixed by a length byte
    /// and ends at its first zero byte; the table ends at <see cref="EnemyNamesEnd"/>.
    /// </summary>
    public const uint PointerToEnemyNames = 0x82CC;
    public const uint EnemyNamesEnd = 0xFF87;

    public static ImmutableArray<string> ImportEnemyNames(RomImage rom)
    {
        var table = rom.U32(PointerToEnemyNames);
        var builder = ImmutableArray.CreateBuilder<string>();
        // Each entry is one length byte plus that many bytes. A zero length gives an empty name
        // and advances one byte.
        while (table < EnemyNamesEnd)
        {
            var length = rom.U8(table);
            var body = rom.Slice(table + 1, length);
            // A length of 5 with a zero at body byte 4 gives a four-character name and moves on by
            // 6 bytes.
            var nul = body.IndexOf((byte)0);
            builder.Add(Encoding.Latin1.GetString(nul < 0 ? body : body[..nul]));
            table += 1u + (uint)length;
        }

        // The walk must land exactly on EnemyNamesEnd; overshooting means a length byte was read
        // out of step.
        if (table != EnemyNamesEnd)
        {
            throw new InvalidDataException(
                $"table_EnemyNames ends at ${table:X}; expected ${EnemyNamesEnd:X}.");
        }

        return builder.ToImmutable();
    }
}
