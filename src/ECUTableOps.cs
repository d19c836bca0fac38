/*
 * Batch edits on a rectangular selection of a LookupTable2D. Each public method first calls
 * Normalize, so the two corners can be given in either order. It then walks the inclusive
 * rectangle row by row, reading cells with GetCell and writing them with SetCell. The
 * interpolation methods treat the selection's end cells as anchors and rewrite the cells between
 * them. Smooth averages from a snapshot of the whole table, so cells it has already written never
 * feed later averages.
 */
using System;

/// <summary>
/// Selection-based batch ops for ECU table editing: set / add / scale, interpolate
/// (horizontal / vertical / 2D), and smooth the selected cell range.
/// </summary>
public static class ECUTableOps
{
    // ---------------- simple batch ops ----------------

    public static void SetAll(LookupTable2D table, int col0, int row0, int col1, int row1, float value)
    {
        // After Normalize, both bounds are inclusive, so selecting (2,1)-(0,3) fills the same nine
        // cells as (0,1)-(2,3).
        Normalize(ref col0, ref row0, ref col1, ref row1);
        for (int r = row0; r <= row1; r++)
            for (int c = col0; c <= col1; c++)
                table.SetCell(c, r, value);
    }

    public static void Add(LookupTable2D table, int col0, int row0, int col1, int row1, float delta)
    {
        Normalize(ref col0, ref row0, ref col1, ref row1);
        for (int r = row0; r <= row1; r++)
            for (int c = col0; c <= col1; c++)
                table.SetCell(c, r, table.GetCell(c, r) + delta);
    }

    public static void Scale(LookupTable2D table, int col0, int row0, int col1, int row1, float percent)
    {
        Normalize(ref col0, ref row0, ref col1, ref row1);
        // The percent is relative to the current value: 100 leaves cells unchanged, 110 multiplies
        // by 1.1, and 50 halves them.
        float f = percent / 100f;
        for (int r = row0; r <= row1; r++)
            for (int c = col0; c <= col1; c++)
                table.SetCell(c, r, table.GetCell(c, r) * f);
    }

    // ---------------- interpolation ----------------

    /// <summary>Linear interpolation across columns between the two end columns of each row.</summary>
    public static void InterpolateHorizontal(LookupTable2D table, int col0, int row0, int col1, int row1)
    {
        Normalize(ref col0, ref row0, ref col1, ref row1);
        int span = col1 - col0;
        // A span below 2 leaves no column strictly between the ends, so nothing can be filled; for
        // example, col0=3 and col1=4 return at once.
        if (span < 2) return;
        for (int r = row0; r <= row1; r++)
        {
            // The end values are read once per row, and the inner loop excludes col0 and col1, so
            // both anchors keep their values.
            float a = table.GetCell(col0, r), b = table.GetCell(col1, r);
            for (int c = col0 + 1; c < col1; c++)
            {
                // With a=10, b=20, col0=0 and col1=4, columns 1, 2 and 3 get k of 0.25, 0.5 and
                // 0.75, giving 12.5, 15 and 17.5.
                float k = (c - col0) / (float)span;
                table.SetCell(c, r, a + (b - a) * k);
            }
        }
    }

    /// <summary>Linear interpolation across rows between the two end rows of each column.</summary>
    public static void InterpolateVertical(LookupTable2D table, int col0, int row0, int col1, int row1)
    {
        Normalize(ref col0, ref row0, ref col1, ref row1);
        int span = row1 - row0;
        // The same rule applies as in the horizontal case, but along rows: at least one row must
        // lie strictly between row0 and row1.
        if (span < 2) return;
        for (int c = col0; c <= col1; c++)
        {
            float a = table.GetCell(c, row0), b = table.GetCell(c, row1);
            for (int r = row0 + 1; r < row1; r++)
            {
                float k = (r - row0) / (float)span;
                table.SetCell(c, r, a + (b - a) * k);
            }
        }
    }

    /// <summary>Bilinear (separable) interpolation using the four corner cells of the selection.</summary>
    public static void Interpolate2D(LookupTable2D table, int col0, int row0, int col1, int row1)
    {
        Normalize(ref col0, ref row0, ref col1, ref row1);
        int cs = col1 - col0, rs = row1 - row0;
        // One gap in each direction is enough, so a 2x2 selection returns with all four cells
        // unchanged because they are the corners. A single row or single column does nothing. Edge
        // cells between corners are rewritten from the corners, unlike in the 1D methods.
        if (cs < 1 || rs < 1) return;
        float tl = table.GetCell(col0, row0), tr = table.GetCell(col1, row0);
        float bl = table.GetCell(col0, row1), br = table.GetCell(col1, row1);
        for (int r = row0; r <= row1; r++)
        {
            // v runs from 0 at row0 to 1 at row1 and blends the top and bottom edge values.
            float v = (r - row0) / (float)rs;
            for (int c = col0; c <= col1; c++)
            {
                // Corner cells stay exact.
                if ((c == col0 || c == col1) && (r == row0 || r == row1)) continue;
                float u = (c - col0) / (float)cs;
                float top = tl + (tr - tl) * u;
                float bot = bl + (br - bl) * u;
                // With tl=0, tr=10, bl=20 and br=30 on a 3x3 selection, the centre gets u=v=0.5,
                // so top=5, bot=25 and the result is 15.
                table.SetCell(c, r, top + (bot - top) * v);
            }
        }
    }

    // ---------------- smoothing & clamp ----------------

    /// <summary>3x3 mean smoothing over the selection; border cells average what exists around them.</summary>
    public static void Smooth(LookupTable2D table, int col0, int row0, int col1, int row1)
    {
        Normalize(ref col0, ref row0, ref col1, ref row1);
        int cols = table.Columns, rows = table.Rows;
        // Snapshot so smoothing one cell doesn't feed into its neighbours mid-pass.
        float[] snap = new float[cols * rows];
        // The snapshot covers the whole table, not just the selection, so neighbours outside the
        // selection still contribute their unsmoothed values.
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                snap[r * cols + c] = table.GetCell(c, r);

        for (int r = row0; r <= row1; r++)
        {
            for (int c = col0; c <= col1; c++)
            {
                float sum = 0f; int n = 0;
                for (int dr = -1; dr <= 1; dr++)
                {
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        int rr = r + dr, cc = c + dc;
                        // Neighbours off the table are skipped, so n is 9 inside the table and 4
                        // at a table corner. For example, cell (0,0) averages its 2x2 block.
                        if (rr < 0 || rr >= rows || cc < 0 || cc >= cols) continue;
                        sum += snap[rr * cols + cc]; n++;
                    }
                }
                table.SetCell(c, r, sum / n);
            }
        }
    }

    public static void ClampAndRound(LookupTable2D table, int col0, int row0, int col1, int row1,
                                     float min, float max, int decimals)
    {
        Normalize(ref col0, ref row0, ref col1, ref row1);
        for (int r = row0; r <= row1; r++)
        {
            for (int c = col0; c <= col1; c++)
            {
                float v = table.GetCell(c, r);
                if (v < min) v = min;
                if (v > max) v = max;
                // Clamping runs before rounding. If min is greater than max, the second check wins
                // and the cell ends at max. A negative decimals value skips rounding. Math.Round
                // by default rounds midpoints to the even digit.
                if (decimals >= 0) v = (float)Math.Round(v, decimals);
                table.SetCell(c, r, v);
            }
        }
    }

    /// <summary>
    /// Only an out-of-order pair is swapped, so the column pair and row pair are ordered
    /// independently through their ref parameters.
    /// </summary>
    private static void Normalize(ref int col0, ref int row0, ref int col1, ref int row1)
    {
        if (col1 < col0) { int t = col0; col0 = col1; col1 = t; }
        if (row1 < row0) { int t = row0; row0 = row1; row1 = t; }
    }
}
