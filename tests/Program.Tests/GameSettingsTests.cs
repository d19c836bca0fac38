using System;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>GameSettings: defaults, persistence through PlayerPrefs, UI scale clamping, Apply.</summary>
public class GameSettingsTests
{
    [Fact]
    public void AFreshStartHasTheCodeDefaults()
    {
        using var game = new Game();
        Assert.Equal(1f, GameSettings.MouseSensitivity);
        Assert.Equal(1f, GameSettings.CursorSpeed);
        Assert.False(GameSettings.InvertY);
        Assert.True(GameSettings.ShowTooltips);
        Assert.Equal(1f, GameSettings.UIScale);
        Assert.Equal(0.75f, GameSettings.MasterVolume);
        Assert.Equal(1f, GameSettings.EngineVolume);
        Assert.Equal(50f, GameSettings.ThrottleChangeRate);
        Assert.Equal(50f, GameSettings.LoadChangeRate);
        Assert.True(GameSettings.Fullscreen);   // the screen's current mode
        Assert.True(GameSettings.VSync);
        Assert.Equal(2, GameSettings.QualityLevel);
        Assert.Equal(2, GameSettings.ShadowLevel);
        Assert.Equal(2, GameSettings.AALevel);
    }

    [Fact]
    public void SavedSettingsComeBackOnTheNextStartUnclamped()
    {
        using var first = new Game();
        GameSettings.MouseSensitivity = 2.5f;
        GameSettings.InvertY = true;
        GameSettings.ShowTooltips = false;
        GameSettings.UIScale = 3f;            // outside 0.5..2: only ApplyUIScale clamps
        GameSettings.DamageTimeScale = 4f;
        GameSettings.StarterVolume = 0.2f;
        GameSettings.Fullscreen = false;
        GameSettings.AALevel = 7;             // out of range: stored as is
        GameSettings.Save();

        GameSettings.MouseSensitivity = GameSettings.UIScale = GameSettings.DamageTimeScale = GameSettings.StarterVolume = 1f;
        GameSettings.InvertY = false;
        GameSettings.ShowTooltips = GameSettings.Fullscreen = true;
        GameSettings.AALevel = 2;
        using var second = new Game(first.DataPath);
        Assert.Equal(2.5f, GameSettings.MouseSensitivity);
        Assert.True(GameSettings.InvertY);
        Assert.False(GameSettings.ShowTooltips);
        Assert.Equal(3f, GameSettings.UIScale);
        Assert.Equal(4f, GameSettings.DamageTimeScale);
        Assert.Equal(0.2f, GameSettings.StarterVolume);
        Assert.False(GameSettings.Fullscreen);
        Assert.Equal(7, GameSettings.AALevel);
    }

    [Fact]
    public void OnlyTheFirstLoadReadsThePrefs()
    {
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
        GameSettings.ResetToDefaults();
        Assert.Equal(0.75f, GameSettings.MasterVolume);
        Assert.False(PlayerPrefs.HasKey("opt_MasterVolume"));
        Assert.False(ScenarioSession.FirstRunPromptPending);
    }

    [Fact]
    public void UIScaleIsClampedAndNeverCompounds()
    {
        using var game = new Game();
        var screenSized = ScriptableObject.CreateInstance<PanelSettings>();
        screenSized.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        screenSized.referenceResolution = new Vector2Int(1920, 1080);

        GameSettings.UIScale = 1.5f;
        GameSettings.ApplyUIScale(screenSized);
        GameSettings.ApplyUIScale(screenSized);
        Assert.Equal(new Vector2Int(1280, 720), screenSized.referenceResolution);
        GameSettings.UIScale = 3f;
        GameSettings.ApplyUIScale(screenSized);
        Assert.Equal(new Vector2Int(960, 540), screenSized.referenceResolution);

        var pixelSized = ScriptableObject.CreateInstance<PanelSettings>();
        pixelSized.scaleMode = PanelScaleMode.ConstantPixelSize;
        GameSettings.UIScale = 0.1f;
        GameSettings.ApplyUIScale(pixelSized);
        Assert.Equal(0.5f, pixelSized.scale);
        Assert.Equal(new Vector2Int(1920, 1080), screenSized.referenceResolution);   // put back

        game.Do("click MAIN MENU", "click btn-3");                                    // quitting restores
        Assert.Equal(1f, pixelSized.scale);
    }

    [Fact]
    public void ApplySetsTheSynthVolumesAndSkipsOutOfRangeLevels()
    {
        using var game = new Game();
        game.Do("click MAIN MENU", "click btn-0");
        var engine = UnityEngine.Object.FindFirstObjectByType<EngineSoundSynthV4>();
        var dyno = UnityEngine.Object.FindFirstObjectByType<DynoSoundSynth>();
        var starter = UnityEngine.Object.FindFirstObjectByType<StarterSoundSynth>();
        QualitySettings.SetQualityLevel(1, true);
        GameSettings.MasterVolume = 0.5f;
        GameSettings.EngineVolume = 0.5f;
        GameSettings.QualityLevel = 9;
        GameSettings.ShadowLevel = 0;
        GameSettings.AALevel = 3;
        GameSettings.Apply(engine, dyno, starter);

        Assert.Equal(0.25f, engine.GetComponent<AudioSource>().volume, 4);
        Assert.Equal(0.24f * 0.5f, dyno.outputVolume, 4);
        Assert.Equal(0.55f * 0.5f, starter.outputVolume, 4);
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(8, QualitySettings.antiAliasing);
        QualitySettings.SetQualityLevel(2, true);
    }
}
