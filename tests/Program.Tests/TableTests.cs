/*
 * Checks the ECU's 2D lookup tables: bilinear sampling with clamped edges, strictly rising
 * generated breakpoints, and the ECUTableOps batch edits on rectangular selections. Most tests
 * start from the zero-filled Table helper, set a few cells, run one op and read cells back with
 * GetCell.
 */
using Xunit;

/// <summary>The ECU tables: interpolation and the selection ops the grids apply.</summary>
public class TableTests
{
    /// <summary>
    /// Zero-filled table on the default RPM and NA MAP axes, so any cell an op leaves alone reads
    /// 0.
    /// </summary>
    private static LookupTable2D Table(int columns, int rows)
    {
        var table = new LookupTable2D(columns, rows, AxisConfig.DefaultRPM(), AxisConfig.DefaultMAP_NA());
        table.FillWithFunction((x, y) => 0f);
        return table;
    }

    [Fact]
    public void SampleIsBilinearInsideAndHeldFlatPastTheEdges()
    {
        var table = new LookupTable2D(new[] { 1000f, 2000f }, new[] { 20f, 100f },
            AxisConfig.DefaultRPM(), AxisConfig.DefaultMAP_NA());
        table.SetCell(0, 0, 10f);
        table.SetCell(1, 0, 20f);
        table.SetCell(0, 1, 30f);
        table.SetCell(1, 1, 40f);

        // Halfway on both axes: row 0 gives 15 and row 1 gives 35, so the result is 25. At MAP 20
        // only row 0 counts (15). Points beyond the axes clamp to the nearest corner (40 and 10).
        Assert.Equal(25f, table.Sample(1500f, 60f), 3);
        Assert.Equal(15f, table.Sample(1500f, 20f), 3);
        Assert.Equal(40f, table.Sample(9000f, 500f), 3);
        Assert.Equal(10f, table.Sample(0f, 0f), 3);
    }

    [Fact]
    public void AnInvalidTableSamplesAsZero()
    {
        // A default-constructed table has no cells, and sampling it gives 0.
        Assert.Equal(0f, new LookupTable2D().Sample(1000f, 50f));
    }

    [Fact]
    public void RoundedBreakpointsStayStrictlyRising()
    {
        // Six points over 0..10 would be spaced 2 apart, finer than the last argument of 5, yet
        // each point must still exceed the one before it.
        float[] points = LookupTable2D.GenerateBreakpoints(0f, 10f, 6, 5f);
        for (int i = 1; i < points.Length; i++) Assert.True(points[i] > points[i - 1]);
        Assert.Equal(0f, points[0]);
    }

    [Fact]
    public void BatchOpsTouchOnlyTheSelectionWhicheverCornerComesFirst()
    {
        var table = Table(4, 4);
        // The corners are given in reverse, (2,2) to (1,1), which fills columns 1..2 of rows 1..2
        // with 50. Add puts +5 on column 1, and Scale by 110 multiplies cell (2,1) by 1.1. Both
        // give 55, and (2,2) stays at 50.
        ECUTableOps.SetAll(table, 2, 2, 1, 1, 50f);
        ECUTableOps.Add(table, 1, 1, 1, 2, 5f);
        ECUTableOps.Scale(table, 2, 1, 2, 1, 110f);

        Assert.Equal(55f, table.GetCell(1, 1), 3);
        Assert.Equal(55f, table.GetCell(1, 2), 3);
        Assert.Equal(55f, table.GetCell(2, 1), 3);
        Assert.Equal(50f, table.GetCell(2, 2), 3);
        Assert.Equal(0f, table.GetCell(0, 0));
        Assert.Equal(0f, table.GetCell(3, 3));
    }

    [Fact]
    public void InterpolationFillsBetweenTheEndsAndKeepsTheCorners()
    {
        var table = Table(5, 3);
        table.SetCell(0, 0, 0f);
        table.SetCell(4, 0, 40f);
        // From 0 to 40 over columns 0..4 the step is 10, so column 1 gets 10 and column 3 gets 30.
        ECUTableOps.InterpolateHorizontal(table, 0, 0, 4, 0);
        Assert.Equal(10f, table.GetCell(1, 0), 3);
        Assert.Equal(30f, table.GetCell(3, 0), 3);

        table.SetCell(0, 2, 100f);
        table.SetCell(4, 2, 140f);
        // The corners are 0, 40, 100 and 140. At column 2 the top row holds 20 and the bottom row
        // 120, and row 1 lies halfway between them, giving 70.
        ECUTableOps.Interpolate2D(table, 0, 0, 4, 2);
        Assert.Equal(40f, table.GetCell(4, 0), 3);
        Assert.Equal(70f, table.GetCell(2, 1), 3);

        table.SetCell(0, 1, -1f);
        // A two-cell span has no cell between its ends, so the -1 at the end stays.
        ECUTableOps.InterpolateVertical(table, 0, 0, 0, 1);
        Assert.Equal(-1f, table.GetCell(0, 1));
    }

    [Fact]
    public void SmoothingAveragesTheNeighboursThatExist()
    {
        var table = Table(3, 3);
        table.SetCell(0, 0, 9f);
        // Corner (0,0) averages itself and its three in-grid neighbours: 9 / 4. Cell (1,1)
        // averages nine cells that sum to 9, giving 1. Cell (2,2) lies outside the selection and
        // stays 0.
        ECUTableOps.Smooth(table, 0, 0, 1, 1);
        Assert.Equal(9f / 4f, table.GetCell(0, 0), 3);
        Assert.Equal(1f, table.GetCell(1, 1), 3);
        Assert.Equal(0f, table.GetCell(2, 2));
    }
}
