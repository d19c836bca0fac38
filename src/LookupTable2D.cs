using UnityEngine;
using System.Linq;

// ============================================================
// Axis config + bilinear sampling + mutation helpers.
// ============================================================

[System.Serializable]
public struct AxisConfig
{
    [Tooltip("Display label for this axis (e.g., 'RPM', 'MAP')")]
    public string label;

    [Tooltip("Units for this axis (e.g., 'RPM', 'kPa', '%')")]
    public string units;

    [Tooltip("Minimum expected value (for UI scaling)")]
    public float minValue;

    [Tooltip("Maximum expected value (for UI scaling)")]
    public float maxValue;

    [Tooltip("Physical signal this axis is keyed on (only meaningful for load/Y axes)")]
    public LoadAxisKind loadKind;

    public static AxisConfig DefaultRPM()
    {
        return new AxisConfig { label = "RPM", units = "RPM", minValue = 0f, maxValue = 8000f };
    }

    /// <summary>
    /// RPM axis sized to a car's rev limiter. The mechanical redline, held between
    /// 1500 and 5000 RPM, sets a lower bound for the ceiling.
    /// </summary>
    /// <param name="revLimiterRPM">The car's revLimiterRPM</param>
    /// <param name="mechanicalRedlineRPM">The safe mechanical ceiling</param>
    /// <returns>RPM axis from 500 RPM, maxValue rounded up to the next 500 RPM</returns>
    public static AxisConfig RPMForLimiter(float revLimiterRPM, float mechanicalRedlineRPM)
    {
        // The redline is held to 1500..5000 before it acts as a floor. A 9000 RPM redline
        // therefore gives no more than 5000 as the floor.
        float redlineFloor = Mathf.Min(5000f, Mathf.Max(mechanicalRedlineRPM, 1500f));
        // Example: limiter 6800 and redline 7200 (held to 5000) give max 6800, which rounds up to
        // 7000. Limiter 7000 stays at 7000.
        float ceiling = Mathf.Ceil(Mathf.Max(revLimiterRPM, redlineFloor) / 500f) * 500f;
        return new AxisConfig { label = "RPM", units = "RPM", minValue = 500f, maxValue = ceiling };
    }

    public static AxisConfig DefaultMAP_NA()
    {
        return new AxisConfig { label = "MAP", units = "kPa", minValue = 20f, maxValue = 101.3f, loadKind = LoadAxisKind.MAP };
    }

    public static AxisConfig DefaultMAP_Turbo()
    {
        return new AxisConfig { label = "MAP", units = "kPa", minValue = 20f, maxValue = 300f, loadKind = LoadAxisKind.MAP };
    }

    /// <summary>
    /// MAP axis sized for a configured boost pressure (at least 1.2 bar):
    /// ceiling = boost in kPa + 15 kPa headroom, rounded up to the nearest 10.
    /// </summary>
    /// <param name="maxBoost_bar">Scenario/table max boost setpoint (bar)</param>
    /// <returns>MAP axis covering 20 kPa → boost ceiling</returns>
    public static AxisConfig MAPForBoost(float maxBoost_bar)
    {
        // Boost is first raised to at least 1.2 bar. Example: 1.0 bar uses 1.2, and 1.2 × 101.3 +
        // 15 = 136.56, which rounds up to 140 kPa. Note that 101.3 is added as kPa per bar, with
        // no separate baro offset.
        float ceiling = Mathf.Ceil((Mathf.Max(maxBoost_bar, 1.2f) * 101.3f + 15f) / 10f) * 10f;
        return new AxisConfig { label = "MAP", units = "kPa", minValue = 20f, maxValue = ceiling, loadKind = LoadAxisKind.MAP };
    }

    public static AxisConfig DefaultTPS()
    {
        return new AxisConfig { label = "TPS", units = "%", minValue = 0f, maxValue = 100f, loadKind = LoadAxisKind.TPS };
    }

    /// <summary>
    /// Returns the formatted axis label with units appended (e.g., "MAP (kPa)").
    /// Returns just the label if units is null/empty or equal to the label.
    /// </summary>
    public string GetFullLabel()
    {
        // Units that equal the label are skipped so an RPM axis reads "RPM" and not "RPM (RPM)".
        // The comparison ignores case.
        if (string.IsNullOrEmpty(units) || string.Equals(units, label, System.StringComparison.OrdinalIgnoreCase))
        {
            return label;
        }
        return $"{label} ({units})";
    }
}

[System.Serializable]
public class LookupTable2D
{
    [Header("Axis Configuration")]
    [Tooltip("X-Axis configuration (typically RPM)")]
    public AxisConfig xAxisConfig;

    [Tooltip("Y-Axis configuration (typically MAP or TPS)")]
    public AxisConfig yAxisConfig;

    [Header("Axis Breakpoints")]
    [Tooltip("X-Axis breakpoint values (e.g., RPM). Must be sorted ascending.")]
    public float[] x;

    [Tooltip("Y-Axis breakpoint values (e.g., MAP kPa). Must be sorted ascending.")]
    public float[] y;

    [Header("Table Data")]
    [Tooltip("Row-major flattened data array. Size must be x.Length * y.Length.")]
    public float[] values;

    /// <summary>
    /// A null axis counts as zero breakpoints, so CellCount is 0 instead of throwing.
    /// </summary>
    public int Columns => x?.Length ?? 0;
    public int Rows => y?.Length ?? 0;
    public int CellCount => Columns * Rows;

    public LookupTable2D()
    {
        xAxisConfig = AxisConfig.DefaultRPM();
        yAxisConfig = AxisConfig.DefaultMAP_NA();
    }

    /// <summary>
    /// Constructs a LookupTable2D with uniform axes between the given configs' min/max.
    /// values array is initialized to zeroes.
    /// </summary>
    public LookupTable2D(int columns, int rows, AxisConfig xConfig, AxisConfig yConfig)
    {
        xAxisConfig = xConfig;
        yAxisConfig = yConfig;
        // A count of 1 divides by zero in the lerp and yields NaN breakpoints, which IsValid does
        // not catch. Callers should pass at least 2.
        x = new float[columns];
        y = new float[rows];
        values = new float[columns * rows];

        for (int i = 0; i < columns; i++)
        {
            x[i] = Mathf.Lerp(xConfig.minValue, xConfig.maxValue, (float)i / (columns - 1));
        }
        for (int i = 0; i < rows; i++)
        {
            y[i] = Mathf.Lerp(yConfig.minValue, yConfig.maxValue, (float)i / (rows - 1));
        }
    }

    /// <summary>
    /// Construct with explicit breakpoints (use for irregular axis spacing).
    /// </summary>
    public LookupTable2D(float[] xBreakpoints, float[] yBreakpoints, AxisConfig xConfig, AxisConfig yConfig)
    {
        xAxisConfig = xConfig;
        yAxisConfig = yConfig;
        // The breakpoints are copied, so later edits to the caller's arrays do not change the
        // table. They are not sorted or checked here.
        x = new float[xBreakpoints.Length];
        System.Array.Copy(xBreakpoints, x, xBreakpoints.Length);
        y = new float[yBreakpoints.Length];
        System.Array.Copy(yBreakpoints, y, yBreakpoints.Length);
        values = new float[x.Length * y.Length];
    }

    /// <summary>
    /// Generates a uniform array of breakpoints between the given min/max, optionally rounded.
    /// </summary>
    public static float[] GenerateBreakpoints(float min, float max, int count, float roundTo)
    {
        // The first and last points are exact; only the interior points are rounded. The count
        // must be at least 2, because bp[count - 1] aliases bp[0] when the count is 1.
        float[] bp = new float[count];
        bp[0] = min;
        bp[count - 1] = max;
        for (int i = 1; i < count - 1; i++)
        {
            float raw = Mathf.Lerp(min, max, (float)i / (count - 1));
            if (roundTo > 0f) raw = Mathf.Round(raw / roundTo) * roundTo;
            bp[i] = raw;
        }
        // Safety: ensure strictly ascending after rounding
        for (int i = 1; i < count; i++)
        {
            // Rounding can collapse neighbours onto the same value. Each duplicate is pushed one
            // rounding step (or 0.001) above its predecessor. Example: roundTo 500 over 0..1000
            // with 5 points gives 0, 250→0 (in C# Mathf.Round ties go to the even value), 500,
            // 750→1000, 1000, which bumps the last point to 1500.
            if (bp[i] <= bp[i - 1]) bp[i] = bp[i - 1] + Mathf.Max(roundTo, 0.001f);
        }
        // Don't let the last point exceed max after enforcing ascending
        if (bp[count - 1] > max && count >= 2)
        {
            // Redistribute uniformly if we overshot
            for (int i = 0; i < count; i++) bp[i] = Mathf.Lerp(min, max, (float)i / (count - 1));
        }
        return bp;
    }

    /// <summary>
    /// Standard 16x16 table: RPM 0–8000; MAP 20–101.3 kPa (NA) or 20–300 kPa (turbo).
    /// </summary>
    public static LookupTable2D CreateStandard16x16(bool turbo = false)
    {
        AxisConfig xCfg = AxisConfig.DefaultRPM();
        AxisConfig yCfg = turbo ? AxisConfig.DefaultMAP_Turbo() : AxisConfig.DefaultMAP_NA();

        // 16 columns × 16 rows, uniform spacing.
        return new LookupTable2D(16, 16, xCfg, yCfg);
    }

    /// <summary>
    /// 2D bilinear interpolation of the table at any (xq, yq) in axis units.
    /// Clamps to edges.
    /// </summary>
    public float Sample(float xq, float yq)
    {
        // An invalid table samples as 0 and logs the problem. Callers get no separate failure
        // signal.
        if (!IsValid())
        {
            Debug.LogError("LookupTable2D: Table is not properly initialized.");
            return 0f;
        }

        // Find lower indices on both axes
        int i = BinarySearchLower(x, xq);
        int j = BinarySearchLower(y, yq);

        // The search returns the last index for queries at or above the top breakpoint. Clamping
        // to Length-2 keeps i+1 in range, so edge queries use the last segment with t = 1.
        i = Mathf.Clamp(i, 0, x.Length - 2);
        j = Mathf.Clamp(j, 0, y.Length - 2);

        // x-axis boundaries
        float x0 = x[i];
        float x1 = x[i + 1];
        // y-axis boundaries
        float y0 = y[j];
        float y1 = y[j + 1];

        // Fetch 4 corners
        // v00 = f(i, j), v10 = f(i+1, j), v01 = f(i, j+1), v11 = f(i+1, j+1)
        int idx00 = j * x.Length + i;
        int idx10 = j * x.Length + (i + 1);
        int idx01 = (j + 1) * x.Length + i;
        int idx11 = (j + 1) * x.Length + (i + 1);

        float v00 = values[idx00];
        float v10 = values[idx10];
        float v01 = values[idx01];
        float v11 = values[idx11];

        // Queries outside the range clamp t to 0..1, so values hold flat past the edges and are
        // never extrapolated. Equal neighbouring breakpoints avoid a division by zero by taking
        // the lower corner.
        float tx = x1 != x0 ? Mathf.Clamp01((xq - x0) / (x1 - x0)) : 0f;
        float ty = y1 != y0 ? Mathf.Clamp01((yq - y0) / (y1 - y0)) : 0f;

        // Bilinear interpolation
        float lerpX0 = Mathf.Lerp(v00, v10, tx);
        float lerpX1 = Mathf.Lerp(v01, v11, tx);
        return Mathf.Lerp(lerpX0, lerpX1, ty);
    }

    private int BinarySearchLower(float[] axis, float value)
    {
        if (axis == null || axis.Length == 0) return 0;
        if (value <= axis[0]) return 0;
        if (value >= axis[axis.Length - 1]) return axis.Length - 1;

        int low = 0;
        int high = axis.Length - 1;

        // Invariant: axis[low] <= value < axis[high]. The loop stops once the two are adjacent,
        // which makes low the segment start.
        while (low < high - 1)
        {
            int mid = (low + high) / 2;
            if (axis[mid] <= value)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        return low;
    }

    /// <summary>
    /// Validation: arrays present, at least 2 breakpoints per axis, dimensions match.
    /// </summary>
    public bool IsValid()
    {
        return x != null && y != null && values != null
            && x.Length >= 2 && y.Length >= 2
            && values.Length == x.Length * y.Length;
    }

    /// <summary>
    /// Cell access — x and y indices.
    /// </summary>
    public float GetCell(int xIndex, int yIndex)
    {
        // Out-of-range indices or an invalid table read as 0 and writes are ignored, so a bad
        // index gives no error.
        if (!IsValid() || xIndex < 0 || xIndex >= x.Length || yIndex < 0 || yIndex >= y.Length)
            return 0f;
        return values[yIndex * x.Length + xIndex];
    }

    public void SetCell(int xIndex, int yIndex, float value)
    {
        if (!IsValid() || xIndex < 0 || xIndex >= x.Length || yIndex < 0 || yIndex >= y.Length)
            return;
        values[yIndex * x.Length + xIndex] = value;
    }

    /// <summary>
    /// Fill whole table with a constant.
    /// </summary>
    public void Fill(float value)
    {
        // Fill checks only values, so it also works on a table whose axes are mismatched or
        // missing.
        if (values == null) return;
        for (int i = 0; i < values.Length; i++) values[i] = value;
    }

    /// <summary>
    /// Fill with a function f(x, y) evaluated at every breakpoint pair.
    /// </summary>
    public void FillWithFunction(System.Func<float, float, float> func)
    {
        if (!IsValid() || func == null) return;
        for (int j = 0; j < y.Length; j++)
        {
            for (int i = 0; i < x.Length; i++)
            {
                values[j * x.Length + i] = func(x[i], y[j]);
            }
        }
    }

    public void CopyFrom(LookupTable2D source)
    {
        // An invalid source is ignored and leaves this table unchanged. It does not copy half a
        // table.
        if (source == null || !source.IsValid()) return;
        xAxisConfig = source.xAxisConfig;
        yAxisConfig = source.yAxisConfig;
        // Every array is deep-copied, so later edits to either table do not affect the other.
        x = new float[source.x.Length];
        System.Array.Copy(source.x, x, source.x.Length);
        y = new float[source.y.Length];
        System.Array.Copy(source.y, y, source.y.Length);
        values = new float[source.values.Length];
        System.Array.Copy(source.values, values, source.values.Length);
    }

    /// <summary>
    /// Get formatted X-axis label with units.
    /// </summary>
    public string GetXAxisLabel()
    {
        return xAxisConfig.GetFullLabel();
    }

    /// <summary>
    /// Get formatted Y-axis label with units (e.g., "MAP (kPa)").
    /// </summary>
    public string GetYAxisLabel()
    {
        return yAxisConfig.GetFullLabel();
    }

    /// <summary>
    /// Resize table to new dimensions, preserving interpolated data where possible.
    /// </summary>
    public void Resize(int newColumns, int newRows)
    {
        // A size below 2 is ignored, because the uniform lerp below divides by count - 1.
        if (newColumns < 2 || newRows < 2) return;

        float[] oldX = x;
        float[] oldY = y;
        float[] oldValues = values;

        // The new axes are always uniform across the axis config's bounds, so any irregular
        // breakpoint spacing is lost.
        x = new float[newColumns];
        y = new float[newRows];
        values = new float[newColumns * newRows];

        // Generate uniform axes matching the config bounds
        for (int i = 0; i < newColumns; i++)
        {
            x[i] = Mathf.Lerp(xAxisConfig.minValue, xAxisConfig.maxValue, (float)i / (newColumns - 1));
        }
        for (int i = 0; i < newRows; i++)
        {
            y[i] = Mathf.Lerp(yAxisConfig.minValue, yAxisConfig.maxValue, (float)i / (newRows - 1));
        }

        // Interpolate from old table to new table using the old instance values
        if (oldX != null && oldY != null && oldValues != null && oldX.Length >= 2 && oldY.Length >= 2)
        {
            // The old data is sampled through a temporary table that holds the old arrays. The
            // live fields have already been replaced at this point, so this.Sample would read the
            // new, zeroed values. Points outside the old range take the clamped edge values.
            LookupTable2D oldTable = new LookupTable2D();
            oldTable.x = oldX;
            oldTable.y = oldY;
            oldTable.values = oldValues;

            for (int row = 0; row < newRows; row++)
            {
                for (int col = 0; col < newColumns; col++)
                {
                    // When the old arrays are unusable, the new table keeps its zeroed values.
                    values[row * newColumns + col] = oldTable.Sample(x[col], y[row]);
                }
            }
        }
    }
}
