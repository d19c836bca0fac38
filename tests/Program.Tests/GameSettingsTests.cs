/*
 * Checks GameSettings' static state, with a fresh Game per case so each starts from what the
 * game's own start left behind. The cases work GameSettings, PlayerPrefs, PanelSettings and
 * QualitySettings directly, and use Game.Do only to reach the menu, move a slider or quit.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>GameSettings: loading once, reset, UI scale clamping, Apply.</summary>
public class GameSettingsTests
{
    [Fact]
    public void OnlyTheFirstLoadReadsThePrefs()
    {
        // Starting the game has already loaded the settings, so this Load must ignore the 0.1
        // written just before it and keep the default 0.75.
        using var game = new Game();
        PlayerPrefs.SetFloat("opt_MasterVolume", 0.1f);
        GameSettings.Load();
        Assert.Equal(0.75f, GameSettings.MasterVolume);
    }

    [Fact]
    public void ResetToDefaultsClearsOnlyTheSettingsKeys()
    {
        using var game = new Game();
        game.Do("click MAIN MENU", "set volume-slider 0.2");
        // The slider stores 0.2 first. After the reset its pref key is gone, so GetFloat falls
        // back to -1, and the welcome flag that the menu click cleared stays cleared.
        GameSettings.ResetToDefaults();
        Assert.Equal(0.75f, GameSettings.MasterVolume);
        Assert.Equal(-1f, PlayerPrefs.GetFloat("opt_MasterVolume", -1f));
        Assert.False(ScenarioSession.FirstRunPromptPending);
    }

    [Fact]
    public void UIScaleIsClampedAndNeverCompounds()
    {
        using var game = new Game();
        var screenSized = ScriptableObject.CreateInstance<PanelSettings>();
        screenSized.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        screenSized.referenceResolution = new Vector2Int(1920, 1080);

        // A factor of 1.5 divides the 1920x1080 reference to 1280x720. A second call must start
        // again from the original size, not go on to 853x480.
        GameSettings.UIScale = 1.5f;
        GameSettings.ApplyUIScale(screenSized);
        GameSettings.ApplyUIScale(screenSized);
        Assert.Equal(new Vector2Int(1280, 720), screenSized.referenceResolution);
        // A factor of 3 gives 960x540, which is the size at a factor of 2, so the factor is capped
        // there.
        GameSettings.UIScale = 3f;
        GameSettings.ApplyUIScale(screenSized);
        Assert.Equal(new Vector2Int(960, 540), screenSized.referenceResolution);

        var pixelSized = ScriptableObject.CreateInstance<PanelSettings>();
        pixelSized.scaleMode = PanelScaleMode.ConstantPixelSize;
        // On a constant-pixel panel the factor sets scale directly, and 0.1 is raised to 0.5.
        GameSettings.UIScale = 0.1f;
        GameSettings.ApplyUIScale(pixelSized);
        Assert.Equal(0.5f, pixelSized.scale);
        Assert.Equal(new Vector2Int(1920, 1080), screenSized.referenceResolution);   // put back

        game.Do("click MAIN MENU", "click btn-3");                                    // quitting restores
        Assert.Equal(1f, pixelSized.scale);
    }

    [Fact]
    public void ApplySkipsOutOfRangeLevels()
    {
        using var game = new Game();
        QualitySettings.SetQualityLevel(1, true);
        GameSettings.QualityLevel = 9;
        GameSettings.AALevel = 7;
        GameSettings.Apply();
        Assert.Equal(2, QualitySettings.antiAliasing);   // level 1's: neither 9 nor 7 was applied
        // Puts the quality level back to 2 for the cases that run after this one.
        QualitySettings.SetQualityLevel(2, true);
    }
}
