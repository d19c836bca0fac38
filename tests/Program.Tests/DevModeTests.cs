/*
 * Drives a running game through scripted input strings passed to Game.Do. Most checks read the
 * text that "dump" prints, which shows element types, classes and texts. The others inspect live
 * objects found through FindFirstObjectByType. Each test starts a fresh game through FreeTune and
 * disposes it at the end. Table checks clone the live value arrays first, because the fills and
 * REVERT write into the same table objects that Config returns.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Dev mode (Ctrl+Alt+Shift+B): the window, the auto-tune fills on the live tables, REVERT and the
/// debug capture; and the camera: right-drag orbit and the free camera (Ctrl+Shift+Alt+M).
/// </summary>
public class DevModeTests
{
    /// <summary>
    /// B is tapped while all three modifiers are held, and the modifiers are released in reverse
    /// order.
    /// </summary>
    private static readonly string[] DevChord =
    {
        "key LeftControl down", "key LeftAlt down", "key LeftShift down", "key B tap",
        "key LeftShift up", "key LeftAlt up", "key LeftControl up",
    };

    /// <summary>
    /// The modifiers are pressed in a different order from DevChord, and M is the trigger key.
    /// </summary>
    private static readonly string[] CameraChord =
    {
        "key LeftControl down", "key LeftShift down", "key LeftAlt down", "key M tap",
        "key LeftAlt up", "key LeftShift up", "key LeftControl up",
    };

    /// <summary>
    /// Reaches a running session through the main menu's btn-0 button, then waits 0.2 s before any
    /// test input.
    /// </summary>
    private static Game FreeTune()
    {
        var game = new Game();
        game.Do("click MAIN MENU", "click btn-0", "wait 0.2");
        return game;
    }

    private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    /// <summary>
    /// Read anew on each use from the first EngineController's ECU, so it always shows the live
    /// configuration.
    /// </summary>
    private static EngineConfig Config => Find<EngineController>().ecu.GetConfig();

    // ---- The window ---------------------------------------------------------------------------

    [Fact]
    public void TheChordOpensTheWindowAndTogglesIt()
    {
        using var game = FreeTune();
        // B alone, without the modifiers, must not open the window.
        Assert.DoesNotContain("DEVELOPER MODE", game.Do("key B tap", "dump"));

        string dump = game.Do(DevChord.Append("wait 0.2").Append("dump").ToArray());
        Assert.Contains("DevModeWindow .dev-window", dump);
        Assert.Contains("Label .dev-row__value \"OFF\"", dump);      // the truth inspector runs
        Assert.Contains("Button .dev-btn .dev-btn--danger .unity-disabled \"REVERT\"", dump);

        // The second chord closes the window.
        Assert.DoesNotContain("DEVELOPER MODE", game.Do(DevChord.Append("dump").ToArray()));
        // The window reopens here and is then closed by its × button.
        dump = game.Do(DevChord.Append("click ×").Append("dump").ToArray());
        Assert.DoesNotContain("DEVELOPER MODE", dump);
        dump = game.Do(DevChord.Append("dump").ToArray());
        // After several opens and closes, one more open leaves exactly one DevModeWindow line in
        // the dump, so reopening never stacks windows.
        Assert.Single(dump.Split('\n'), l => l.Contains("DevModeWindow"));
    }

    // ---- Auto-tune ----------------------------------------------------------------------------

    [Fact]
    public void TheVEFillWritesTheLiveTableAndRevertRestoresIt()
    {
        using var game = FreeTune();
        // Without this edit the fill could leave the table unchanged, and the NotEqual check below
        // would prove nothing.
        Config.veTable.SetCell(0, 0, 10f);     // the stock tune is already filled from the physics
        var before = (float[])Config.veTable.values.Clone();
        game.Do(DevChord);

        string dump = game.Do("click VE", "wait 0.2", "dump");
        Assert.NotEqual(before, Config.veTable.values);
        Assert.Contains("\"Filled VE from physics truth · trims reset · backup held.\"", dump);
        // Once a backup is held, REVERT loses its unity-disabled class.
        Assert.Contains("Button .dev-btn .dev-btn--danger \"REVERT\"", dump);

        dump = game.Do("click REVERT", "wait 0.2", "dump");
        Assert.Equal(before, Config.veTable.values);
        Assert.Contains("\"Reverted calibration to pre-fill state.\"", dump);
        Assert.Contains(".unity-disabled \"REVERT\"", dump);
    }

    [Fact]
    public void LambdaSparkAndEnrichFillOnlyTheirOwnTables()
    {
        using var game = FreeTune();
        var cfg = Config;
        var petrol = (PetrolECU)Find<EngineController>().ecu;
        var accel = petrol.EnrichmentModules.OfType<AccelerationEnrichment>().Single();
        var ve = (float[])cfg.veTable.values.Clone();
        var lambda = (float[])cfg.lambdaTable.values.Clone();
        var spark = (float[])cfg.sparkTable.values.Clone();
        // This precondition is needed so that ENRICH's zeroing of the curve can be observed.
        Assert.Contains(accel.AdditionCurve.outputs, v => v != 0f);
        game.Do(DevChord);

        game.Do("click λ");
        Assert.NotEqual(lambda, cfg.lambdaTable.values);
        // The λ fill must leave the spark table as it was.
        Assert.Equal(spark, cfg.sparkTable.values);
        game.Do("click SPARK");
        Assert.NotEqual(spark, cfg.sparkTable.values);
        game.Do("click ENRICH");
        Assert.All(accel.AdditionCurve.outputs, v => Assert.Equal(0f, v));
        Assert.True(petrol.WallFilm.Enabled);
        // None of the three fills touches VE.
        Assert.Equal(ve, cfg.veTable.values);
    }

    [Fact]
    public void RevertUndoesOnlyTheLastFill()
    {
        using var game = FreeTune();
        var cfg = Config;
        var lambda = (float[])cfg.lambdaTable.values.Clone();
        game.Do(DevChord);
        game.Do("click VE");
        var filledVe = (float[])cfg.veTable.values.Clone();
        // The λ fill's backup replaces the one from the VE fill. REVERT therefore restores lambda,
        // while VE keeps its filled values.
        game.Do("click λ", "click REVERT");
        Assert.Equal(lambda, cfg.lambdaTable.values);
        Assert.Equal(filledVe, cfg.veTable.values);

        // The backup is single use: a second REVERT is refused.
        Assert.Contains("'' is disabled", game.Do("click REVERT"));
    }

    [Fact]
    public void OptimizeAllFillsEveryTableAndTheInspectorShowsTheTableOnTruth()
    {
        using var game = FreeTune();
        string dump = game.Do(DevChord.Concat(new[] { "click OPTIMIZE ALL", "wait 0.2", "dump" }).ToArray());
        Assert.Contains("\"Optimized all 3 tables + enrichment · trims reset · backup held.\"", dump);
        // The \1 back-reference requires the two printed numbers to match character for character.
        Assert.Matches("Target vs optimal\"\\s+Label \\.dev-row__value \"(\\S+) vs \\1\"", dump);
        Assert.Matches("Commanded vs MBT\"\\s+Label \\.dev-row__value \"(\\S+) vs \\1\"", dump);
    }

    // ---- Debug capture ------------------------------------------------------------------------

    [Fact]
    public void StartAndStopCaptureWriteTheTsvFile()
    {
        using var game = FreeTune();
        game.Do(DevChord);
        Assert.Contains("\"STOP CAPTURE\"", game.Do("click START CAPTURE", "dump"));
        // The capture goes on while the window is closed.
        game.Do("click ×", "wait 1");
        string dump = game.Do(DevChord.Concat(new[] { "click STOP CAPTURE", "wait 0.1", "dump" }).ToArray());

        // Exactly one log file may match in DataPath. The dump must show its full path.
        string file = Assert.Single(Directory.GetFiles(game.DataPath, "EngineDebugLog_*.tsv"));
        Assert.Contains($"\"{Path.GetFullPath(file)}\"", dump);
        Assert.Contains("\"START CAPTURE\"", dump);
        Assert.Matches("SAVED \\((\\d+) samples\\)", dump);
        // Comment lines starting with # and blank lines are skipped, leaving the column header
        // followed by the samples.
        var rows = File.ReadAllLines(file).Where(l => !l.StartsWith("#") && l.Length > 0).ToArray();
        Assert.StartsWith("T\tSTATE\tRPM", rows[0]);
        // The capture spans the one-second wait, so the sample count is checked against a band
        // rather than an exact number.
        Assert.InRange(rows.Length - 1, 8, 11);
        // Every sample carries an OFF field, since the engine is never started in this test.
        Assert.All(rows.Skip(1), r => Assert.Contains("\tOFF\t", r));
    }

    // ---- The camera ---------------------------------------------------------------------------

    [Fact]
    public void RightDragInTheViewportOrbitsTheCamera()
    {
        using var game = FreeTune();
        var camera = Find<OrbitCamera>().transform;
        Vector3 start = camera.position;
        // The orbit starts at zero yaw, so the yaw afterwards is the whole effect of the drag.
        Assert.Equal(0f, camera.eulerAngles.y, 2);

        // 200 px right: 20 on the mouse axis, 0.25 x 100 x 1/60 s a unit, 8.33 degrees of yaw.
        game.Do("pointer viewport down 400 300 1", "pointer viewport move 500 300 1",
            "pointer viewport move 600 300 1", "pointer viewport up 600 300 1");
        Assert.Equal(8.333f, camera.eulerAngles.y, 2);
        // Orbiting turns the camera around the origin without changing its distance from it.
        Assert.Equal(Vector3.Distance(start, Vector3.zero), Vector3.Distance(camera.position, Vector3.zero), 2);

        // Released: moving on does nothing.
        game.Do("pointer viewport move 800 300");
        Assert.Equal(8.333f, camera.eulerAngles.y, 2);
    }

    [Fact]
    public void TheWheelZoomsTheOrbitCamera()
    {
        using var game = FreeTune();
        var camera = Find<OrbitCamera>().transform;
        float start = camera.position.magnitude;
        // Two notches: 0.2 on the wheel axis, 0.5 x 10 m a unit, a metre nearer; the next frame reads 0.
        game.Do("wheel 2", "frames 1");
        Assert.Equal(start - 1f, camera.position.magnitude, 2);
    }

    [Fact]
    public void OnlyTheRightButtonOrbitsAndNotOverAnOpenPage()
    {
        using var game = FreeTune();
        var camera = Find<OrbitCamera>().transform;
        // The last field is the button. Button 0, the left one, must not orbit.
        game.Do("pointer viewport down 400 300 0", "pointer viewport move 600 300 0", "pointer viewport up 600 300 0");
        Assert.Equal(0f, camera.eulerAngles.y, 2);

        // With the options page open, the same right-drag lands on pages-overlay and must leave
        // the camera still.
        game.Do("click options-button", "pointer pages-overlay down 400 300 1",
            "pointer pages-overlay move 600 300 1", "pointer pages-overlay up 600 300 1");
        Assert.Equal(0f, camera.eulerAngles.y, 2);
    }

    [Fact]
    public void InvertYFlipsTheOrbitPitch()
    {
        using var game = FreeTune();
        var camera = Find<OrbitCamera>().transform;
        float pitch = camera.eulerAngles.x;
        game.Do("pointer viewport down 400 300 1", "pointer viewport move 400 200 1", "pointer viewport up 400 200 1");
        // Dragging up 100 px lowers eulerAngles.x by more than a degree. Once invert-y is set, the
        // same drag must raise it.
        Assert.True(camera.eulerAngles.x < pitch - 1f);

        pitch = camera.eulerAngles.x;
        game.Do("click options-button", "click options-tab-controls", "set opt-invert-y true", "click close-options-button",
            "pointer viewport down 400 300 1", "pointer viewport move 400 200 1", "pointer viewport up 400 200 1");
        Assert.True(camera.eulerAngles.x > pitch + 1f);
    }

    [Fact]
    public void TheFreeCameraHidesTheUIAndTakesTheKeysFromTheEngine()
    {
        using var game = FreeTune();
        var camera = Find<OrbitCamera>().transform;
        Vector3 start = camera.position;

        string dump = game.Do(CameraChord.Append("dump").ToArray());
        Assert.True(FreeCameraController.IsActive);
        // The free camera hides the UI, so the throttle slider drops out of the dump, and the
        // orbit camera is disabled.
        Assert.DoesNotContain("#throttle-slider", dump);
        Assert.False(Find<OrbitCamera>().enabled);

        game.Do("key W down", "wait 0.5", "key W up", "key E tap");
        // W and E move the free camera instead of reaching the engine: the throttle stays at 0 and
        // the ignition stays off.
        Assert.Contains("#throttle-slider 0", game.Do("dump throttle-slider"));
        Assert.False(Find<EngineController>().ignitionOn);
        Assert.True(Vector3.Distance(start, camera.position) > 0.2f);

        dump = game.Do(CameraChord.Append("dump").ToArray());
        Assert.False(FreeCameraController.IsActive);
        Assert.Contains("#throttle-slider", dump);
        // Leaving the free camera puts the camera back exactly at its start position and
        // re-enables orbiting.
        Assert.Equal(start, camera.position);
        Assert.True(Find<OrbitCamera>().enabled);
        game.Do("key W down", "wait 0.5", "key W up");
        // The newline makes this check match only a value of exactly 0, since a text such as
        // "#throttle-slider 0.35" also contains "#throttle-slider 0".
        Assert.DoesNotContain("#throttle-slider 0\n", game.Do("dump throttle-slider"));
    }

    [Fact]
    public void EscapeLeavesTheFreeCameraAndRightDragLooksAround()
    {
        using var game = FreeTune();
        var camera = Find<OrbitCamera>().transform;
        game.Do(CameraChord);
        // The UI is hidden, so the press reaches no element; the mouse still moves the look.
        game.Do("pointer viewport down 400 300 1", "pointer viewport move 600 300 1", "wait 0.5", "pointer viewport up 600 300 1");
        Assert.True(camera.eulerAngles.y > 10f);
        // Looking around in free camera mode does not lock the cursor.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        game.Do("key Escape tap");
        Assert.False(FreeCameraController.IsActive);
        // Escape restores the orbit pose, so the yaw returns to 0 and the UI comes back.
        Assert.Equal(0f, camera.eulerAngles.y, 2);
        Assert.Contains("#throttle-slider", game.Do("dump"));
    }
}
