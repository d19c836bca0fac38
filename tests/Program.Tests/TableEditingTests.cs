/*
 * Drives the tuning pages with text commands sent to a Game (pointer, key, set, click, wait, dump)
 * and checks the shown labels against the live config tables. Cell, Click and Drag turn 16x16 grid
 * coordinates into pointer commands in grid pixels, CurveCell finds a curve cell from its laid-out
 * bounds, and Shown parses a cell label back to a number. Config calls GetConfig on every read, so
 * a test that rebuilds the engine reads it again afterwards to get the new tables. The
 * display-units test restores metric units in a finally block, because the unit picks outlive its
 * game.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// The tuning pages' grids and curves edited through the pointer and keys, the display units
/// they show, and the demo locks over the sections the code names.
/// </summary>
public class TableEditingTests
{
    /// <summary>
    /// Pixel sizes of the grid elements, with the fuel grid shorter than the others; Cell takes 44
    /// px off the width for the left margin and 30 px off the height before splitting each into 16.
    /// </summary>
    private const float FuelGridHeight = 380f, GridHeight = 600f, GridWidth = 1200f;

    private static EngineConfig Config => ScreenTests.Engine.ecu.GetConfig();

    /// <summary>A pointer command at the centre of cell (col,row) of a 16x16 ECU grid (row 0 at the bottom).</summary>
    private static string Cell(string grid, string phase, int col, int row, float height = GridHeight)
    {
        // On a 600 px grid cells are (1200-44)/16 = 72.25 wide and (600-30)/16 = 35.625 high; on
        // the 380 px fuel grid they are 21.875 high.
        float cellW = (GridWidth - 44f) / 16f, cellH = (height - 30f) / 16f;
        // Row 0 is the bottom row, so y counts down from the top as 15 - row: col 2, row 5 gives x
        // = 44 + 2.5*72.25 = 224.625 and y = 10.5*35.625 = 374.0625 before F1 rounding.
        float x = 44f + (col + 0.5f) * cellW, y = (15 - row + 0.5f) * cellH;
        // The invariant culture keeps a '.' decimal point, so the command text is the same
        // whatever the machine's locale.
        return string.Format(CultureInfo.InvariantCulture, "pointer {0} {1} {2:F1} {3:F1}", grid, phase, x, y);
    }

    /// <summary>
    /// Press and release on one cell centre; two Clicks in a row act as a double-click in the
    /// cell-editor test.
    /// </summary>
    private static string[] Click(string grid, int col, int row, float height = GridHeight) =>
        new[] { Cell(grid, "down", col, row, height), Cell(grid, "up", col, row, height) };

    /// <summary>
    /// The move jumps straight to the end cell with no steps in between, and the release happens
    /// there, so the selection spans from (c0,r0) to (c1,r1).
    /// </summary>
    private static string[] Drag(string grid, int c0, int r0, int c1, int r1, float height = GridHeight) =>
        new[] { Cell(grid, "down", c0, r0, height), Cell(grid, "move", c1, r1, height), Cell(grid, "up", c1, r1, height) };

    /// <summary>The pointer command at the centre of value cell i of a curve grid (cold idle, enrichment).</summary>
    private static string CurveCell(string container, string phase, int index)
    {
        // Positions come from worldBound, so the curve page must already be open and laid out;
        // each test waits after opening a page before calling this.
        var root = UnityEngine.Object.FindFirstObjectByType<UIDocument>().rootVisualElement;
        var box = root.Q<VisualElement>(container);
        Rect cell = default;
        int i = 0;
        // Cells are counted in query order; if there are fewer than index+1 of them, cell keeps
        // its default Rect.
        box.Query<VisualElement>(className: "cit-value-cell").ForEach(c => { if (i++ == index) cell = c.worldBound; });
        // The centre is given relative to the container's own bounds, the same frame that Cell's
        // pixel positions use.
        return string.Format(CultureInfo.InvariantCulture, "pointer {0} {1} {2:F1} {3:F1}", container, phase,
            cell.center.x - box.worldBound.x, cell.center.y - box.worldBound.y);
    }

    /// <summary>
    /// float.Parse with the invariant culture throws if the label holds anything but a plain
    /// number, such as a unit suffix.
    /// </summary>
    private static float Shown(Game game, string grid, int col, int row) =>
        float.Parse(ScreenTests.Text(game, $"{grid}/cell-label-{col}-{row}"), CultureInfo.InvariantCulture);

    [Fact]
    public void EachTablePageOpensItsTableAndTheKeysChangeIt()
    {
        using var game = ScreenTests.FreeTune();
        var cfg = Config;
        // step is one keypad nudge on that page: 1 for VE, 0.01 for lambda, 0.5 for spark advance.
        var pages = new (string tab, string grid, LookupTable2D table, float height, float step)[]
        {
            ("fuel-button", "ve-grid-element", cfg.veTable, FuelGridHeight, 1f),
            ("lambda-table-button", "lambda-grid-element", cfg.lambdaTable, GridHeight, 0.01f),
            ("ignition-table-button", "ignition-grid-element", cfg.sparkTable, GridHeight, 0.5f),
        };
        foreach (var (tab, grid, table, height, step) in pages)
        {
            game.Do("click " + tab, "wait 0.1");
            float shown = Shown(game, grid, 2, 5);
            // The label rounds to the step, so the stored value lies within half a step of it,
            // e.g. shown 30.5 means a spark cell between 30.25 and 30.75.
            Assert.InRange(table.GetCell(2, 5), shown - step / 2f, shown + step / 2f);
            game.Do(Click(grid, 2, 5, height));
            game.Do("key KeypadPlus tap");
            // A nudge moves one step from the shown figure and stores what is shown.
            Assert.Equal(shown + step, Shown(game, grid, 2, 5), 3);
            Assert.Equal(shown + step, table.GetCell(2, 5), 3);
        }
    }

    [Fact]
    public void SelectionFollowsDragShiftClickCtrlAArrowsAndEscape()
    {
        using var game = ScreenTests.FreeTune();
        game.Do("click ignition-table-button", "wait 0.1");
        // Columns 2..4 by rows 10..12 make 3x3 = 9 cells.
        game.Do(Drag("ignition-grid-element", 2, 10, 4, 12));
        Assert.EndsWith("9 cells", ScreenTests.Text(game, "ignition-op-selection"));

        game.Do("key LeftShift down");
        // Shift keeps the anchor at (2,10), so the range grows to columns 2..5 by rows 10..12, 4x3
        // = 12 cells.
        game.Do(Click("ignition-grid-element", 5, 12));
        game.Do("key LeftShift up");
        Assert.EndsWith("12 cells", ScreenTests.Text(game, "ignition-op-selection"));

        game.Do("key LeftControl down", "key A tap", "key LeftControl up");
        // Ctrl+A takes all 16x16 = 256 cells.
        Assert.EndsWith("256 cells", ScreenTests.Text(game, "ignition-op-selection"));

        // The first Escape collapses the range to its anchor, the second clears it.
        game.Do("key Escape tap");
        Assert.DoesNotContain("cells", ScreenTests.Text(game, "ignition-op-selection"));
        game.Do("key Escape tap");
        Assert.Equal("", ScreenTests.Text(game, "ignition-op-selection"));

        game.Do(Click("ignition-grid-element", 3, 3));
        // The arrow moves the single selection from (3,3) to (4,3), and Shift+Up extends it to
        // (4,4), giving 2 cells.
        game.Do("key RightArrow tap", "key LeftShift down", "key UpArrow tap", "key LeftShift up", "key KeypadPlus tap");
        var spark = Config.sparkTable;
        Assert.EndsWith("2 cells", ScreenTests.Text(game, "ignition-op-selection"));
        // The values are read after the first nudge, and the 0.1 s wait lets the second tap
        // through, so each selected cell must gain exactly one 0.5 step while (3,3), left behind
        // by the arrow, stays put.
        float c43 = spark.GetCell(4, 3), c44 = spark.GetCell(4, 4), c33 = spark.GetCell(3, 3);
        game.Do("wait 0.1", "key KeypadPlus tap");
        Assert.Equal(c43 + 0.5f, spark.GetCell(4, 3), 3);
        Assert.Equal(c44 + 0.5f, spark.GetCell(4, 4), 3);
        Assert.Equal(c33, spark.GetCell(3, 3), 3);

        // A press outside the cells clears the selection.
        game.Do("pointer ignition-grid-element down 10 10", "pointer ignition-grid-element up 10 10");
        Assert.Equal("", ScreenTests.Text(game, "ignition-op-selection"));
    }

    [Fact]
    public void OpBarSetsScalesInterpolatesAndSmoothsTheSelection()
    {
        using var game = ScreenTests.FreeTune();
        var spark = Config.sparkTable;
        game.Do("click ignition-table-button", "wait 0.1");

        game.Do(Drag("ignition-grid-element", 2, 8, 6, 8));
        game.Do("set ignition-op-set-field 10", "click ignition-op-set");
        for (int c = 2; c <= 6; c++) Assert.Equal(10f, spark.GetCell(c, 8), 3);
        // Text that is not a number leaves the cells as they were.
        game.Do("set ignition-op-set-field abc", "click ignition-op-set");
        Assert.Equal(10f, spark.GetCell(4, 8), 3);

        game.Do(Click("ignition-grid-element", 2, 8));
        game.Do("set ignition-op-set-field 0", "click ignition-op-set");
        game.Do(Click("ignition-grid-element", 6, 8));
        game.Do("set ignition-op-set-field 20", "click ignition-op-set");
        game.Do(Drag("ignition-grid-element", 2, 8, 6, 8));
        game.Do("click ignition-op-interp");
        // With the ends set to 0 and 20, interpolation fills columns 2..6 with 0, 5, 10, 15, 20.
        for (int c = 2; c <= 6; c++) Assert.Equal(5f * (c - 2), spark.GetCell(c, 8), 3);

        // The scale field is a percentage: 150 turns 10 into 15 and 20 into 30.
        game.Do("set ignition-op-scale-field 150", "click ignition-op-scale");
        Assert.Equal(15f, spark.GetCell(4, 8), 3);
        Assert.Equal(30f, spark.GetCell(6, 8), 3);
        // Column 7 is outside every later selection, so it must come through the smoothing
        // unchanged.
        float outside = spark.GetCell(7, 8);

        game.Do(Drag("ignition-grid-element", 9, 9, 11, 11));
        game.Do("set ignition-op-set-field 10", "click ignition-op-set");
        game.Do(Click("ignition-grid-element", 10, 10));
        game.Do("set ignition-op-set-field 40", "click ignition-op-set");
        game.Do(Drag("ignition-grid-element", 9, 9, 11, 11));
        game.Do("click ignition-op-smooth");
        // A 3x3 block of 10s with 40 in the middle: after smoothing the centre lies strictly
        // between its neighbours and its old value.
        Assert.InRange(spark.GetCell(10, 10), 10.01f, 39.99f);
        Assert.Equal(outside, spark.GetCell(7, 8), 3);
    }

    [Fact]
    public void EnterOrDoubleClickOpensTheCellEditor()
    {
        using var game = ScreenTests.FreeTune();
        var ve = Config.veTable;
        game.Do("click fuel-button", "wait 0.1");

        // Read before the edit, because the commit below moves the selection down to row 9 and the
        // nudge lands there.
        float below = Shown(game, "ve-grid-element", 3, 9);
        game.Do(Click("ve-grid-element", 3, 10, FuelGridHeight));
        game.Do("key Return tap");
        Assert.Contains("#cell-input", game.Do("dump ve-grid-element/input-overlay"));
        game.Do("set ve-grid-element/cell-input 88", "key Return tap");
        Assert.Equal(88f, ve.GetCell(3, 10), 3);
        Assert.Equal("", game.Do("dump ve-grid-element/input-overlay"));
        // A single-cell commit moves the selection down one row.
        game.Do("key KeypadPlus tap");
        Assert.Equal(88f, ve.GetCell(3, 10), 3);
        Assert.Equal(below + 1f, ve.GetCell(3, 9), 3);

        float before = ve.GetCell(6, 6);
        game.Do(Click("ve-grid-element", 6, 6, FuelGridHeight));
        game.Do(Click("ve-grid-element", 6, 6, FuelGridHeight));
        Assert.Contains("#cell-input", game.Do("dump ve-grid-element/input-overlay"));
        // Escape closes the editor and drops the typed 50.
        game.Do("set ve-grid-element/cell-input 50", "key Escape tap");
        Assert.Equal("", game.Do("dump ve-grid-element/input-overlay"));
        Assert.Equal(before, ve.GetCell(6, 6), 3);

        // Clicking away from the editor commits what was typed.
        game.Do(Click("ve-grid-element", 6, 6, FuelGridHeight));
        game.Do(Click("ve-grid-element", 6, 6, FuelGridHeight));
        // Clicking the scale field takes focus away from the editor, which commits the 50.
        game.Do("set ve-grid-element/cell-input 50", "click ve-op-scale-field");
        Assert.Equal("", game.Do("dump ve-grid-element/input-overlay"));
        Assert.Equal(50f, ve.GetCell(6, 6), 3);
    }

    [Fact]
    public void NudgesWaitOutTheCooldownAndShiftTakesTheLargeStep()
    {
        using var game = ScreenTests.FreeTune();
        var ve = Config.veTable;
        game.Do("click fuel-button", "wait 0.1");
        game.Do(Click("ve-grid-element", 8, 8, FuelGridHeight));
        float start = Shown(game, "ve-grid-element", 8, 8);

        // The second tap falls inside the nudge cooldown, so only one step of 1 is applied.
        game.Do("key KeypadPlus tap", "key KeypadPlus tap");
        Assert.Equal(start + 1f, ve.GetCell(8, 8), 3);
        // Shift takes the large step of 5, giving start + 6; PageDown then takes one step back to
        // start + 5.
        game.Do("wait 0.1", "key LeftShift down", "key KeypadPlus tap", "key LeftShift up");
        Assert.Equal(start + 6f, ve.GetCell(8, 8), 3);
        game.Do("wait 0.1", "key PageDown tap");
        Assert.Equal(start + 5f, ve.GetCell(8, 8), 3);
    }

    [Fact]
    public void DraggingAWarmupBreakpointWritesTheLiveCurve()
    {
        using var game = ScreenTests.FreeTune();
        var curve = ((IEngineControl)ScreenTests.Engine.ecu).GetWarmupEnrichmentCurve();
        game.Do("click fuel-button", "wait 0.1");

        // The element plots inputs from first-10 to last+10 and outputs with 15% padding, inside
        // margins of 50 (left), 20 (right, top, bottom): the 20 °C point of the default curve.
        float minY = 1f - 0.15f, maxY = 2f + 0.15f, plotW = 590f - 70f, plotH = 150f - 40f;
        // The offset of 50 and the span of 160 match the default curve's first and last inputs
        // widened by 10 on each side.
        float x = 50f + (curve.inputs[3] + 50f) / 160f * plotW;
        float y = 20f + (1f - (curve.outputs[3] - minY) / (maxY - minY)) * plotH;
        string at(string phase, float py) => string.Format(CultureInfo.InvariantCulture,
            "pointer warmup-curve-element {0} {1:F1} {2:F1}", phase, x, py);

        game.Do(at("down", y), at("move", 60f));
        // y = 60 is 40 px below the top margin of 20: 0.85 + (1 - 40/110) * 1.3 is about 1.677.
        Assert.Equal(minY + (1f - 40f / plotH) * (maxY - minY), curve.outputs[3], 2);
        // The pointer is captured: a move far above the element pins the point at the top.
        game.Do(at("move", -200f), at("up", -200f));
        Assert.Equal(maxY, curve.outputs[3], 3);
        // The neighbouring point keeps its default of 1.35 while point 3 is dragged.
        Assert.Equal(1.35f, curve.outputs[2], 3);
    }

    [Fact]
    public void ColdIdleCellsStepByFiftyWithinTheirRange()
    {
        using var game = ScreenTests.FreeTune();
        var offsets = ((IEngineControl)ScreenTests.Engine.ecu).GetColdIdleTarget().DisplayCurve;
        game.Do("click fuel-button", "wait 0.1");
        float start = offsets.outputs[3];

        game.Do(CurveCell("cold-idle-grid", "down", 3), CurveCell("cold-idle-grid", "up", 3), "key KeypadPlus tap");
        // One nudge moves a cold idle offset by 50, and the rpm label shows the new offset with a
        // sign.
        Assert.Equal(start + 50f, offsets.outputs[3], 3);
        Assert.Contains($"+{start + 50f:F0} →", ScreenTests.Text(game, "cold-idle-rpm"));

        // Arrows move the selection to the +0 cell at 80 °C, where a step down stays at 0.
        game.Do("wait 0.2", "key RightArrow tap", "key RightArrow tap", "key RightArrow tap", "key KeypadMinus tap");
        // The dump lists one line per value cell, so index 6 of the filtered lines is the seventh
        // cell, at 80 °C.
        var cells = Array.FindAll(game.Do("dump cold-idle-grid").Split('\n'), l => l.Contains(".cit-value-cell"));
        Assert.Contains(".cit-selected", cells[6]);
        // 0 is the bottom of the range, so the step down leaves it there.
        Assert.Equal(0f, offsets.outputs[6], 3);
        Assert.Equal(start + 50f, offsets.outputs[3], 3);

        // A number typed into a cell's editor is kept when another cell is clicked.
        game.Do(CurveCell("cold-idle-grid", "down", 2), CurveCell("cold-idle-grid", "up", 2),
            CurveCell("cold-idle-grid", "down", 2), CurveCell("cold-idle-grid", "up", 2),
            "wait 0.1", "key Alpha7 tap", "key Alpha0 tap", "key Alpha0 tap");
        // Clicking cell 1 commits the typed 700 to cell 2.
        game.Do(CurveCell("cold-idle-grid", "down", 1), CurveCell("cold-idle-grid", "up", 1));
        Assert.Equal(700f, offsets.outputs[2], 3);
    }

    [Fact]
    public void DisplayUnitsChangeTheFiguresShownAndTypedValuesAreReadInThem()
    {
        using var game = ScreenTests.FreeTune();
        try
        {
            game.Do("click options-button", "set opt-unit-mixture AFR (air-fuel ratio)",
                "set opt-unit-temperature °F (Fahrenheit)", "click close-options-button", "wait 0.3");

            var lambda = Config.lambdaTable;
            game.Do("click lambda-table-button", "wait 0.3");
            // AFR is shown as lambda times 14.7, to one decimal.
            Assert.Equal((lambda.GetCell(0, 0) * 14.7f).ToString("F1", CultureInfo.InvariantCulture),
                ScreenTests.Text(game, "lambda-grid-element/cell-label-0-0"));
            game.Do(Click("lambda-grid-element", 0, 0));
            game.Do("set lambda-op-set-field 13.2", "click lambda-op-set");
            // The typed AFR is read back as lambda: 13.2 / 14.7 is about 0.898.
            Assert.Equal(13.2f / 14.7f, lambda.GetCell(0, 0), 4);
            Assert.Equal("13.2", ScreenTests.Text(game, "lambda-grid-element/cell-label-0-0"));

            game.Do("click close-lambda-button");
            // The fan threshold of 95 °C shows as 203 °F; one up step adds 1 °F, and the stored
            // value becomes (204 - 32) / 1.8, about 95.56 °C.
            Assert.Equal("203°F", ScreenTests.Text(game, "fan-threshold-value"));
            game.Do("click fan-threshold-up");
            Assert.Equal("204°F", ScreenTests.Text(game, "fan-threshold-value"));
            Assert.Equal((204f - 32f) / 1.8f, ScreenTests.Engine.thermalManager.FanOnTemp, 2);
            // A coolant temperature of 20 °C shows as 68 °F.
            Assert.Equal("68°F", ScreenTests.Text(game, "temp-coolant-value"));
        }
        finally
        {
            // Unit picks are static for the whole process: put metric back for the tests after.
            game.Do("click options-button", "set opt-unit-preset Imperial", "set opt-unit-preset Metric");
        }
    }

    [Fact]
    public void DemoLocksHoldOverTheSectionsTheCodeNames()
    {
        using var game = ScreenTests.FreeTune();
        var ecu = (PetrolECU)ScreenTests.Engine.ecu;

        // A command aimed at a disabled element returns text naming it as disabled, and no pages
        // overlay opens.
        Assert.Contains("'utility-button-2' is disabled", game.Do("click utility-button-2"));
        Assert.Contains("'utility-button-3' is disabled", game.Do("click utility-button-3"));
        Assert.Equal("", game.Do("dump pages-overlay"));
        Assert.Contains("is disabled", game.Do("click boost-trim-plus"));

        game.Do("click fuel-button", "wait 0.1");
        Assert.Contains("'crank-enrich-grid' is disabled", game.Do(CurveCell("crank-enrich-grid", "down", 0)));
        Assert.Contains("is disabled", game.Do("click film-comp-toggle-btn"));

        game.Do("click lambda-table-button");
        bool closedLoop = ecu.closedLoopEnabled;
        Assert.Contains("is disabled", game.Do("click closed-loop-toggle-btn"));
        // The refused click leaves the closed-loop flag as it was.
        Assert.Equal(closedLoop, ecu.closedLoopEnabled);

        // Typed values into the knock and idle panels are refused like clicks.
        var cfg = Config;
        float sensitivity = ecu.KnockSensitivity, idleTarget = cfg.idleTargetRPM;
        game.Do("click ignition-table-button", "wait 0.1");
        Assert.Contains("'knock-sensitivity-slider' is disabled", game.Do("set knock-sensitivity-slider 1.7"));
        Assert.Contains("'idle-target-field' is disabled", game.Do("set idle-target-field 1200"));
        Assert.Equal(sensitivity, ecu.KnockSensitivity);
        // Both values are compared with what was read before the refused set commands.
        Assert.Equal(idleTarget, cfg.idleTargetRPM);

        // A rebuild with a turbo and a fresh page open lock everything again, the boost table included.
        game.Do("click setup-button", "set exhaust-dropdown Turbo Header", "set forcedinduction-dropdown Turbo Kit",
            "click boost-page-button", "wait 0.1");
        // Read after the rebuild, since the turbo setup has its own boost target table.
        var boost = Config.boostTargetTable;
        float cell = boost.GetCell(2, 5);
        Assert.Contains("'boost-grid-element' is disabled", game.Do(Cell("boost-grid-element", "down", 2, 5)));
        Assert.Contains("'boost-op-set-field' is disabled", game.Do("set boost-op-set-field 200"));
        // The press on the grid was refused, so no cell is selected and the key leaves the table
        // unchanged.
        game.Do("key KeypadPlus tap");
        Assert.Equal(cell, boost.GetCell(2, 5));
        Assert.Contains("is disabled", game.Do("click overboost-margin-plus"));
        Assert.Contains("is disabled", game.Do("click boost-page-trim-plus"));
        Assert.Contains("is disabled", game.Do("click boost-trim-plus"));
        game.Do("click fuel-button", "wait 0.1");
        // unity-disabled is the class UI Toolkit adds to a disabled element, read here from the
        // section's dump line.
        Assert.Contains(".unity-disabled", ScreenTests.Line(game, "enrichment-section"));
        Assert.Contains("'utility-button-2' is disabled", game.Do("click utility-button-2"));
    }
}
