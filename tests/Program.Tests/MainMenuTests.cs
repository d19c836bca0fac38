/*
 * Drives the main menu with typed commands and reads the results back from dump text, matching
 * element names, classes and translate values with regular expressions. Some cases also read
 * ScenarioSession, AudioListener or PlayerPrefs.json. Two of them start a second Game on the first
 * one's data folder to see what a later run keeps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>The main menu (scene 0): its buttons, the demo welcome, the volume and the animation.</summary>
public class MainMenuTests
{

    /// <summary>
    /// Reads y from a dump line such as "#piston-2 translate=(0, 255)". It parses with the
    /// invariant culture so the decimal point does not depend on the machine's locale, and a piston
    /// with no translate fails the test.
    /// </summary>
    private static float PistonY(string dump, int i)
    {
        var m = Regex.Match(dump, $"#piston-{i} translate=\\(0, ([-0-9.]+)\\)");
        Assert.True(m.Success, $"piston-{i} has no translate");
        return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
    }

    [Fact]
    public void HoverMarksOneButtonAndRaisesItsPiston()
    {
        using var game = new Game();
        // Moving from btn-1 to btn-2 must move the hover mark as well: btn-1 loses the class,
        // btn-2's piston rises to near 0, and piston 0 stays low.
        game.Do("click MAIN MENU", "wait 1", "pointer btn-1 move 10 10");
        string dump = game.Do("pointer btn-2 move 10 10", "wait 0.5", "dump");
        Assert.Contains("#btn-2 .menu-button--hovered", dump);
        Assert.DoesNotContain("#btn-1 .menu-button--hovered", dump);
        Assert.True(PistonY(dump, 2) < 1f);
        Assert.True(PistonY(dump, 0) > 200f);

        dump = game.Do("pointer btn-2 move 10 500", "dump");
        Assert.DoesNotContain("menu-button--hovered", dump);
    }

    [Fact]
    public void FreeTuneEndsTheScenarioAndLoadsFreeTune()
    {
        using var game = new Game();
        // FREE TUNE ends a scenario begun beforehand, and the dump then holds the FreeTune
        // screen's setup-button instead of the menu buttons.
        ScenarioSession.Begin("some-scenario");
        string dump = game.Do("click MAIN MENU", "click btn-0", "dump");
        Assert.False(ScenarioSession.Active);
        Assert.Contains("#setup-button", dump);
        Assert.DoesNotContain("#btn-0", dump);
    }

    [Fact]
    public void ScenariosListsTheCatalogAndCloseClosesIt()
    {
        using var game = new Game();
        string dump = game.Do("click MAIN MENU", "click btn-1", "dump");
        Assert.Contains("Label \"SCENARIOS\"", dump);
        var catalog = ScenarioSession.Catalog;
        Assert.True(catalog.Count > 0);
        // Each entry shows its 1-based number and then its display name. The name is escaped
        // because it may hold regex characters.
        for (int i = 0; i < catalog.Count; i++)
            Assert.Matches($"Label \"{i + 1}\"\\s+Label \"{Regex.Escape(catalog.Get(i).displayName)}\"", dump);

        dump = game.Do("click CLOSE", "dump");
        Assert.DoesNotContain("ScenarioMenuPanel", dump);
        Assert.Contains("#btn-1", dump);
    }

    [Fact]
    public void ExitQuits()
    {
        using var game = new Game();
        game.Do("click MAIN MENU");
        // The test takes Execute's false return, together with QuitRequested, as the sign that the
        // run ends.
        Assert.False(Player.Execute("click btn-3", TextWriter.Null));
        Assert.True(Player.QuitRequested);
    }

    [Fact]
    public void TheDemoWelcomeShowsOnceAndMainMenuMarksIt()
    {
        using var first = new Game();
        Assert.Contains("\"WELCOME TO THE ", first.Do("dump"));
        Assert.True(ScenarioSession.FirstRunPromptPending);

        // Going to the main menu dismisses the welcome without opening the scenario picker, and
        // writes the shown flag into PlayerPrefs.json under the data folder.
        Assert.DoesNotContain("ScenarioMenuPanel", first.Do("click MAIN MENU", "dump"));
        Assert.False(ScenarioSession.FirstRunPromptPending);
        Assert.Contains("\"scenario_firstRunPromptShown\": 1", File.ReadAllText(Path.Combine(first.DataPath, "PlayerPrefs.json")));

        // Restart reuses that folder, so the second run reads the flag and skips the welcome.
        using var second = first.Restart();
        Assert.DoesNotContain("WELCOME", second.Do("dump"));
    }

    [Fact]
    public void StartIntroductionMarksTheWelcomeAndStartsTheFirstScenario()
    {
        using var game = new Game();
        // One frame lets the scene switch happen. After it, the first catalog entry is pending and
        // scene 1 is active.
        game.Do("click START INTRODUCTION", "frames 1");
        Assert.False(ScenarioSession.FirstRunPromptPending);
        Assert.Equal(ScenarioSession.Catalog.Get(0).scenarioId, ScenarioSession.PendingScenarioId);
        Assert.Equal(1, UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
    }

    [Fact]
    public void TheVolumeSliderDrivesTheListenerAndIsKeptForTheNextStart()
    {
        using var first = new Game();
        // 0.75 is the default master volume. Assert.Equal with precision 3 compares to three
        // decimal places.
        Assert.Equal(0.75f, AudioListener.volume);
        first.Do("click MAIN MENU", "set volume-slider 0.3");
        Assert.Equal(0.3f, AudioListener.volume, 3);

        GameSettings.MasterVolume = 1f;   // a new process does not hold this run's value
        using var second = new Game(first.DataPath);
        Assert.Contains("Slider #volume-slider 0.3", second.Do("dump"));
        Assert.Equal(0.3f, AudioListener.volume, 3);
    }

    [Fact]
    public void TheBackgroundGridDrifts()
    {
        using var game = new Game();
        string before = Regex.Match(game.Do("frames 1", "dump"), "#menu-bg-grid translate=\\(.*\\)").Value;
        string after = Regex.Match(game.Do("wait 1", "dump"), "#menu-bg-grid translate=\\(.*\\)").Value;
        // A non-empty match shows that the grid carries a translate at all. The second dump, one
        // second later, must show a different offset.
        Assert.NotEqual("", before);
        Assert.NotEqual(before, after);
    }

    [Fact]
    public void PistonsRestInSilenceAndRiseWithTheSpectrum()
    {
        using var game = new Game();
        string dump = game.Do("click MAIN MENU", "wait 1", "dump");
        // All four pistons rest at the same y, and a smaller y means a raised piston.
        for (int i = 0; i < 4; i++) Assert.Equal(255f, PistonY(dump, i), 1);   // travel 300 at rest 0.85

        // A 200 Hz tone falls in the bass band (bins 4..16) that drives the second piston.
        var clip = AudioClip.Create("tone", 48000, 1, 48000, false);
        // One second of a 0.5-amplitude sine at 48 kHz, looped so that it keeps playing through
        // the wait.
        var data = new float[48000];
        for (int n = 0; n < data.Length; n++) data[n] = 0.5f * Mathf.Sin(2f * Mathf.PI * 200f * n / 48000f);
        clip.SetData(data, 0);
        var source = new GameObject("Tone").AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.Play();

        dump = game.Do("wait 1", "dump");
        // The second piston must rise past its rest and sit higher than the fourth.
        Assert.True(PistonY(dump, 1) < 245f, dump);
        Assert.True(PistonY(dump, 1) < PistonY(dump, 3));
    }

    [Fact]
    public void PistonsStayStillWhenOneHasNoWidthAtLayout()
    {
        using var game = new Game();
        // A zero width on one piston leaves every piston without a translate, while the background
        // grid still moves.
        var piston = UnityEngine.Object.FindFirstObjectByType<UnityEngine.UIElements.UIDocument>().rootVisualElement.Q("piston-3");
        piston.style.width = 0f;
        string dump = game.Do("wait 0.5", "dump");
        Assert.DoesNotContain("#piston-0 translate", dump);
        Assert.Contains("#menu-bg-grid translate", dump);
    }
}
