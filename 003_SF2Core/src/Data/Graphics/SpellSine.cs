namespace SF2.Core.Data.Graphics;

/// <summary>The quarter-wave sine lookup: the angle's top two bits pick a quadrant,
/// whose mask byte mirrors and negates each of the sine and the cosine.</summary>
public static class SpellSine
{
    /// <summary>The sine and the cosine of the angle (0-255), read from the
    /// quarter-wave table.</summary>
    public static (int Sin, int Cos) At(SpellTables tables, int angle)
    {
        angle &= 0xFF;
        int quarter = angle >> 6;
        int masks = tables.U8("sine.quadrants", quarter);
        // The step runs from 0 to 126 in twos, and mirrored it runs from 128 down to 2, so the
        // table is read from 0 to 128.
        int step = (angle & 0x3F) * 2;
        int proper = (masks & 1) != 0 ? 128 - step : step;
        int sin = tables.U16("sine.table", proper);
        if ((masks & 2) != 0) sin = -sin;
        proper = (masks & 4) != 0 ? 128 - step : step;
        int cos = tables.U16("sine.table", proper);
        if ((masks & 8) != 0) cos = -cos;
        return (sin, cos);
    }
}
