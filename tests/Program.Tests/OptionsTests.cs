/*
 * Each test builds a fresh game through Game, which points the data folder at a new temporary path
 * (or a given one), clears the game's static fields and enters FREE TUNE from the menu. The test
 * then drives the screen with typed click, set, wait and dump commands and checks GameSettings,
 * PlayerPrefs, Unity objects or the dumped text. Saving is checked by disposing the first Game and
 * starting a second on the same data folder, so the values can only come back from what was stored
 * there. The mod tests write JSON part files into the data folder before the Game starts, so they
 * are on disk when the scene reads its parts library.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// The FreeTune screen's Options, Reset and Exit pages, and the setup page's parts library taking
/// the parts ComponentLoader reads from the mods folder.
/// </summary>
public class OptionsTests
{
    /// <summary>FREE TUNE from the menu, on a fresh data folder (or the given one).</summary>
    private static Game FreeTune(string dataPath = null)
    {
        // A null dataPath gives a new temporary folder; passing an earlier game's folder stands
        // for a second run of the program on the same saved data.
        var game = new Game(dataPath);
        // The short wait runs the FreeTune scene for 0.2 s before the test reads or clicks
        // anything.
        game.Do("click MAIN MENU", "click btn-0", "wait 0.2");
        return game;
    }

    /// <summary>
    /// Returns the first object of that type, so each test relies on the scene holding one instance
    /// of what it looks up.
    /// </summary>
    private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    // ---- Options page -------------------------------------------------------------------------

    [Fact]
    public void EachOptionChangesItsSettingIsSavedAndComesBackOnTheNextRun()
    {
        // The folder is kept outside the using block so the second run can reopen it after the
        // first game is disposed.
        string data;
        using (var game = FreeTune())
        {
            data = game.DataPath;
            // The tabs are clicked in turn so that each group of controls is on the shown panel
            // when it is set.
            game.Do("click options-button",
                "set opt-throttle-rate 120", "set opt-load-rate 80", "set opt-warmup-speed 4",
                "set opt-damage-rate 2", "set opt-show-tooltips false", "set opt-ui-scale 1.2",
                "click options-tab-controls",
                "set opt-mouse-sensitivity 2", "set opt-cursor-speed 1.5", "set opt-invert-y true",
                "click options-tab-audio",
                "set opt-master-volume 0.5", "set opt-engine-volume 0.4", "set opt-dyno-volume 0.3", "set opt-starter-volume 0.2",
                "click options-tab-graphics",
                "set opt-fullscreen false", "set opt-vsync false",
                "set opt-quality-level Low", "set opt-shadow-quality Off", "set opt-anti-aliasing 8x");
            Assert.Equal(120f, GameSettings.ThrottleChangeRate);
            // Slider position 2 reads back as a 10x scale, not 2, because the damage slider is a
            // log position (see the sliders test).
            Assert.Equal(10f, GameSettings.DamageTimeScale);
            // The quality choice Low is held as level 0.
            Assert.Equal(0, GameSettings.QualityLevel);
        }

        // Game's constructor has already reset every static field, so every value checked below
        // must have been loaded from the saved data.
        using var again = FreeTune(data);
        Assert.Equal(120f, GameSettings.ThrottleChangeRate);
        Assert.Equal(80f, GameSettings.LoadChangeRate);
        Assert.Equal(4f, GameSettings.WarmupTimeScale);
        Assert.Equal(10f, GameSettings.DamageTimeScale);
        Assert.False(GameSettings.ShowTooltips);
        // UIScale is a float, so it is compared to three decimal places.
        Assert.Equal(1.2f, GameSettings.UIScale, 3);
        Assert.Equal(2f, GameSettings.MouseSensitivity);
        Assert.Equal(1.5f, GameSettings.CursorSpeed);
        Assert.True(GameSettings.InvertY);
        Assert.Equal(0.5f, GameSettings.MasterVolume);
        Assert.Equal(0.4f, GameSettings.EngineVolume);
        Assert.Equal(0.3f, GameSettings.DynoVolume);
        Assert.Equal(0.2f, GameSettings.StarterVolume);
        Assert.False(GameSettings.Fullscreen);
        Assert.False(GameSettings.VSync);
        // Quality Low and shadows Off are both level 0, and the anti-aliasing choice 8x is held as
        // level 3.
        Assert.Equal((0, 0, 3), (GameSettings.QualityLevel, GameSettings.ShadowLevel, GameSettings.AALevel));

        // The page shows the saved values when it opens.
        string page = again.Do("click options-button", "dump options-page");
        // The dump shows each element as "#id \"text\"", so these lines check the formatted labels
        // the reopened page shows.
        Assert.Contains("#opt-throttle-rate-val \"120 %/s\"", page);
        Assert.Contains("#opt-warmup-speed-val \"4.0x\"", page);
        Assert.Contains("#opt-damage-rate-val \"10x\"", page);
        page = again.Do("click options-tab-graphics", "dump options-page");
        Assert.Contains("#opt-quality-level \"Low\"", page);
        Assert.Contains("#opt-anti-aliasing \"8x\"", page);
    }

    [Fact]
    public void TheUnitsChangeTheFiguresShown()
    {
        using var game = FreeTune();
        // On a fresh game the coolant shows the 20 °C ambient and the fan threshold its 95 °C
        // default.
        Assert.Contains("\"20°C\"", game.Do("dump temp-coolant-value"));
        Assert.Contains("\"95°C\"", game.Do("dump fan-threshold-value"));

        game.Do("click options-button", "set opt-unit-preset Imperial", "click close-options-button", "wait 0.3");
        // The same temperatures in Fahrenheit: 20 × 9/5 + 32 = 68 and 95 × 9/5 + 32 = 203.
        Assert.Contains("\"68°F\"", game.Do("dump temp-coolant-value"));
        Assert.Contains("\"203°F\"", game.Do("dump fan-threshold-value"));
        Assert.Contains("psi\"", game.Do("dump boost-digital-value"));

        // One unit alone makes the choice Custom, and it is saved by its id.
        string page = game.Do("click options-button", "set opt-unit-temperature °C (Celsius)", "dump options-units-section");
        // Pressure keeps its Imperial psi while temperature is back in Celsius, which is why the
        // preset reads Custom.
        Assert.Contains("#opt-unit-preset \"Custom\"", page);
        Assert.Contains("#opt-unit-pressure-gauge \"psi\"", page);
        // PlayerPrefs holds the unit by its short id "C" and the preset as "custom", not by their
        // shown labels.
        Assert.Equal("C", PlayerPrefs.GetString("opt_Unit_Temperature"));
        Assert.Equal("custom", PlayerPrefs.GetString("opt_UnitPreset"));
        game.Do("click close-options-button", "wait 0.3");
        Assert.Contains("\"20°C\"", game.Do("dump temp-coolant-value"));
    }

    [Fact]
    public void SlidersSnapToTheirStepsAndLabelTheirScale()
    {
        using var game = FreeTune();
        game.Do("click options-button");

        // Values off a step snap to the nearest one: 2.3 becomes 2.5 and 1.26 becomes 1.3, both in
        // the setting and in its label.
        string page = game.Do("set opt-warmup-speed 2.3", "set opt-ui-scale 1.26", "dump options-panel-gameplay");
        Assert.Equal(2.5f, GameSettings.WarmupTimeScale);
        Assert.Contains("#opt-warmup-speed-val \"2.5x\"", page);
        Assert.Contains("#opt-ui-scale 1.3", page);
        Assert.Contains("#opt-ui-scale-val \"1.3\"", page);

        // The damage slider is a log position: 1 is realistic, 1.5 gives 3x, 2.5 gives 32x,
        // and the bottom turns wear off.
        Assert.Contains("\"1.0x (realistic)\"", game.Do("dump opt-damage-rate-val"));
        game.Do("set opt-damage-rate 1.5");
        Assert.Equal(3f, GameSettings.DamageTimeScale);
        Assert.Contains("\"3.0x\"", game.Do("dump opt-damage-rate-val"));
        game.Do("set opt-damage-rate 2.5");
        Assert.Equal(32f, GameSettings.DamageTimeScale);
        // A position near the slider's bottom gives a scale of exactly 0, and the label changes to
        // its OFF text rather than showing 0.0x.
        game.Do("set opt-damage-rate 0.02");
        Assert.Equal(0f, GameSettings.DamageTimeScale);
        Assert.Contains("\"OFF (no wear)\"", game.Do("dump opt-damage-rate-val"));

        page = game.Do("click options-tab-controls", "set opt-cursor-speed 1.23", "dump options-panel-controls");
        // The cursor speed snaps the same way, 1.23 to 1.2.
        Assert.Equal(1.2f, GameSettings.CursorSpeed);
        Assert.Contains("#opt-cursor-speed 1.2", page);
        page = game.Do("click options-tab-audio", "set opt-master-volume 0.754", "dump options-panel-audio");
        // The volume label rounds to a whole percent: 0.754 shows as 75%.
        Assert.Contains("#opt-master-volume-val \"75%\"", page);
    }

    [Fact]
    public void TheSubTabsShowOnePanelAtATime()
    {
        using var game = FreeTune();
        string page = game.Do("click options-button", "dump options-page");
        // The open tab carries the .active class, and only its panel's controls appear in the page
        // dump.
        Assert.Contains("#options-tab-gameplay .active", page);
        Assert.Contains("#opt-throttle-rate", page);
        Assert.DoesNotContain("#opt-master-volume", page);

        page = game.Do("click options-tab-audio", "dump options-page");
        Assert.Contains("#options-tab-audio .active", page);
        Assert.DoesNotContain("#options-tab-gameplay .active", page);
        Assert.Contains("#opt-master-volume", page);
        Assert.DoesNotContain("#opt-throttle-rate", page);

        // Closing and opening the page again keeps the chosen tab.
        page = game.Do("click close-options-button", "click options-button", "dump options-page");
        Assert.Contains("#options-tab-audio .active", page);
    }

    [Fact]
    public void AudioAndGraphicsOptionsAreAppliedAtOnce()
    {
        using var game = FreeTune();
        game.Do("click options-button", "click options-tab-audio",
            "set opt-master-volume 0.5", "set opt-engine-volume 0.5", "set opt-dyno-volume 0.5", "set opt-starter-volume 0.2",
            "click options-tab-graphics", "set opt-vsync false", "set opt-shadow-quality Off", "set opt-anti-aliasing 2x");
        // Master and channel volumes multiply: 0.5 × 0.5 = 0.25 for the engine; the dyno's 0.24
        // and the starter's 0.55 are each scaled the same way (0.5 × 0.5 and 0.5 × 0.2).
        Assert.Equal(0.25f, Find<EngineSoundSynthV4>().GetComponent<AudioSource>().volume, 4);
        Assert.Equal(0.24f * 0.25f, Find<DynoSoundSynth>().outputVolume, 4);
        Assert.Equal(0.55f * 0.1f, Find<StarterSoundSynth>().outputVolume, 4);
        // The changes reach Unity's QualitySettings at once: VSync off is a count of 0, shadows
        // Off is Disable and 2x anti-aliasing is 2 samples.
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(2, QualitySettings.antiAliasing);

        game.Do("set opt-shadow-quality High");
        // Shadows High sets both the shadow mode and the shadow resolution.
        Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
        Assert.Equal(ShadowResolution.High, QualitySettings.shadowResolution);

        // A quality preset keeps the VSync choice.
        game.Do("set opt-quality-level High");
        Assert.Equal(0, QualitySettings.vSyncCount);
    }

    [Fact]
    public void UIScaleScalesThePanel()
    {
        using var game = FreeTune();
        game.Do("click options-button", "set opt-ui-scale 1.5");
        // The UI scale is applied through the panel's reference resolution, which is 1280x720 at a
        // scale of 1.5.
        Assert.Equal(new Vector2Int(1280, 720), Find<EngineUIController>().GetComponent<UIDocument>().panelSettings.referenceResolution);
    }

    [Fact]
    public void SetOperatingTemperatureWarmsTheEngineAtOnce()
    {
        using var game = FreeTune();
        // The wait lets the gauge label catch up with the coolant temperature set by the button.
        game.Do("click options-button", "click opt-set-operating-temp", "click close-options-button", "wait 0.2");
        Assert.Contains("\"90°C\"", game.Do("dump temp-coolant-value"));
        Assert.Equal(90f, Find<ThermalManager>().CoolantTemp_C, 0);
    }

    // ---- Reset and Exit pages -----------------------------------------------------------------

    [Fact]
    public void ResetTemperaturesCoolsTheEngineToAmbientAndClosesThePage()
    {
        using var game = FreeTune();
        // The engine is warmed first so that the reset has a temperature to undo.
        game.Do("click options-button", "click opt-set-operating-temp", "click close-options-button");
        string dump = game.Do("click utility-button-reset", "click reset-temps-button", "wait 0.2", "dump");
        Assert.Contains("#temp-coolant-value \"20°C\"", dump);
        Assert.Contains("#temp-oil-value \"20°C\"", dump);
        // The reset page closes itself after the button, so its element is gone from the full
        // dump.
        Assert.DoesNotContain("#reset-page", dump);
        Assert.Equal(20f, Find<ThermalManager>().CoolantTemp_C, 0);
    }

    [Fact]
    public void ResetDamageMakesEveryPartPristine()
    {
        using var game = FreeTune();
        var damage = Find<DamageSimulation>();
        // One part is worn and another forced to fail, so the reset has both kinds of damage to
        // clear.
        damage.SetComponentHealth("starter", 0.2f);
        damage.ForceFailure("head");
        Assert.True(damage.HasAnyInternalFailure());

        game.Do("click utility-button-reset", "click reset-damage-button", "wait 0.1");
        // ComponentKeys is the list of damage parts, so every part is checked back at full health.
        foreach (string key in DamageSimulation.ComponentKeys)
            Assert.Equal(1f, damage.GetHealth(key));
        Assert.False(damage.HasAnyInternalFailure());
        Assert.DoesNotContain("#reset-page", game.Do("dump"));
    }

    [Fact]
    public void ResetSceneReloadsFreeTuneFromScratch()
    {
        using var game = FreeTune();
        var before = Find<EngineController>();
        // Ignition and throttle are changed so that a reload can be seen in both coming back to
        // their start values.
        game.Do("click ignition-button", "set throttle-slider 40", "wait 0.2");
        string dump = game.Do("click utility-button-reset", "click reset-scene-button", "wait 0.2", "dump");
        // Build index 1 is the FreeTune scene (the exit test shows index 0 is the menu), and a new
        // EngineController instance shows the scene was loaded again rather than reset in place.
        Assert.Equal(1, UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        Assert.NotSame(before, Find<EngineController>());
        Assert.Contains("#engine-state-label \"IGNITION OFF\"", dump);
        Assert.Contains("#throttle-slider 0", dump);
    }

    [Fact]
    public void ExitGoesBackToTheMenuOrQuits()
    {
        using var game = FreeTune();
        string dump = game.Do("click utility-button-4", "dump exit-page");
        Assert.Contains("#exit-to-menu-button \"MAIN MENU\"", dump);
        dump = game.Do("click exit-to-menu-button", "wait 0.2", "dump");
        Assert.Equal(0, UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        Assert.Contains("#btn-0 \"FREE TUNE\"", dump);
        // The menu scene has no setup button, which shows the FreeTune UI is gone.
        Assert.DoesNotContain("#setup-button", dump);

        // FREE TUNE is entered again so that the desktop exit can be tried; it sets QuitRequested,
        // which the test reads.
        game.Do("click btn-0", "wait 0.2", "click utility-button-4", "click exit-to-desktop-button");
        Assert.True(Player.QuitRequested);
    }

    // ---- Mod parts in the setup page's library ------------------------------------------------

    private static string ModsFolder(string dataPath)
    {
        // Part files are read from Mods/EngineComponents under the data folder; CreateDirectory
        // also makes any missing parent folders.
        string folder = Path.Combine(dataPath, "Mods", "EngineComponents");
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void AModPartJoinsItsListAndChoosingItRebuildsTheEngine()
    {
        // The folder is made before the Game so the part file is on disk when the scene loads its
        // library.
        string data = Path.Combine(Path.GetTempPath(), "enginesim-tests-" + Guid.NewGuid().ToString("N"));
        // A part file wraps its fields as a JSON string in "data", next to the componentType that
        // picks its list.
        File.WriteAllText(Path.Combine(ModsFolder(data), "forged.json"),
            "{\"componentType\":\"Pistons\",\"data\":\"{\\\"componentName\\\":\\\"Forged Pistons\\\",\\\"compressionRatioContribution\\\":2.5}\"}");
        using var game = FreeTune(data);
        var setup = Find<SetupPageController>();
        // The scene's own stock part stays first and the mod part is added after it.
        Assert.Equal(new[] { "Stock Pistons", "Forged Pistons" }, setup.availablePistons.ConvertAll(p => p.componentName));
        // A mod part's id is built from "mod", its type and its name.
        Assert.Equal("mod:Pistons:Forged Pistons", setup.availablePistons[1].ComponentId);

        string page = game.Do("click setup-button", "set pistons-dropdown Forged Pistons", "wait 0.1", "dump setup-page");
        Assert.Contains("#pistons-dropdown \"Forged Pistons\"", page);
        // Choosing the part rebuilds the engine, and the page's compression figure picks up its
        // 2.5 contribution as 10.5:1.
        Assert.Contains("Compression Ratio: 10.5:1", page);
        // The engine holds the very object from the library list, not a copy.
        Assert.Same(setup.availablePistons[1], Find<EngineManager>().pistons);
    }

    [Fact]
    public void ABadModFileIsSkippedAndTheRestStillLoad()
    {
        string data = Path.Combine(Path.GetTempPath(), "enginesim-tests-" + Guid.NewGuid().ToString("N"));
        string mods = ModsFolder(data);
        // An unknown componentType, a file that is not JSON and a file in a subfolder are written
        // side by side.
        File.WriteAllText(Path.Combine(mods, "a-unknown.json"), "{\"componentType\":\"Spoiler\",\"data\":\"{}\"}");
        File.WriteAllText(Path.Combine(mods, "b-broken.json"), "{ not json");
        Directory.CreateDirectory(Path.Combine(mods, "sub"));
        File.WriteAllText(Path.Combine(mods, "sub", "c-turbo.json"),
            "{\"componentType\":\"ForcedInduction\",\"data\":\"{\\\"componentName\\\":\\\"Mod Turbo\\\"}\"}");
        using var game = FreeTune(data);
        var setup = Find<SetupPageController>();
        // The turbo in the subfolder still loads, so the bad files do not stop the search.
        Assert.Contains(setup.availableForcedInduction, f => f.componentName == "Mod Turbo");
        // The unknown type added nothing to the pistons, which keep only the stock part.
        Assert.Single(setup.availablePistons);
    }

    [Fact]
    public void WithoutAModsFolderTheLibraryIsTheSceneOwnAndTheFolderIsMade()
    {
        using var game = FreeTune();
        Assert.Equal(new[] { "Stock Pistons" }, Find<SetupPageController>().availablePistons.ConvertAll(p => p.componentName));
        // When the mods folder is missing, loading makes it.
        Assert.True(Directory.Exists(Path.Combine(game.DataPath, "Mods", "EngineComponents")));
    }
}
