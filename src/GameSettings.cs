using UnityEngine;

/// <summary>
/// Global user-facing settings, persisted via PlayerPrefs.
/// Applied to audio sources and graphics via Apply.
/// </summary>
public static class GameSettings
{
    // ---- Gameplay ----
    public static float MouseSensitivity = 1.0f;  // multiplier on base sensitivity
    /// <summary>
    /// Only ApplyUIScale clamps this; Save stores the raw value, so a value outside 0.5 to 2
    /// persists unchanged.
    /// </summary>
    public static float UIScale = 1.0f;           // clamped to 0.5 – 2.0 when applied
    // ---- Cursor ----
    public static float CursorSpeed = 1.0f;        // multiplier
    public static bool InvertY = false;
    public static bool ShowTooltips = true;

    // The panel is scaled from its captured original values, so repeated calls and
    // slider drags never compound. The originals are restored when another panel is
    // scaled and on quit.
    private static UnityEngine.UIElements.PanelSettings _scaledPanel;
    /// <summary>
    /// Captured once per panel, the first time that panel is scaled; these are the base values
    /// every later scaling starts from.
    /// </summary>
    private static UnityEngine.Vector2Int _origReference;
    private static bool _quitHooked;

    public static void ApplyUIScale(UnityEngine.UIElements.PanelSettings panel)
    {
        if (panel == null) return;

        // Switching panels first puts the previous panel back, so at most one panel asset is ever
        // left modified.
        if (_scaledPanel != panel)
        {
            RestoreUIScale();
            _scaledPanel = panel;
            // Capture must happen after RestoreUIScale, which clears the fields this overwrites.
            _origReference = panel.referenceResolution;
            _origScale = panel.scale;

            // Hook quit once so the panel asset gets its original values back.
            if (!_quitHooked)
            {
                _quitHooked = true;
                // Guarded by _quitHooked so the handler is added only once however many panels get
                // scaled.
                UnityEngine.Application.quitting += RestoreUIScale;
            }
        }

        // Example: UIScale 1.5 with a 1920x1080 reference gives 1280x720, so the UI draws 1.5
        // times larger.
        float s = UnityEngine.Mathf.Clamp(UIScale, 0.5f, 2f);
        if (panel.scaleMode == UnityEngine.UIElements.PanelScaleMode.ScaleWithScreenSize)
        {
            // Dividing the reference resolution by s makes everything s× bigger;
            // both axes are divided, so the aspect ratio is preserved.
            panel.referenceResolution = new UnityEngine.Vector2Int(
                UnityEngine.Mathf.RoundToInt(_origReference.x / s),
                UnityEngine.Mathf.RoundToInt(_origReference.y / s));
        }
        else if (panel.scaleMode == UnityEngine.UIElements.PanelScaleMode.ConstantPixelSize)
        {
            // ConstantPixelSize: scale is a direct multiplier.
            panel.scale = _origScale * s;
        }
        // ConstantPhysicalSize: left unscaled.
    }

    private static void RestoreUIScale()
    {
        // Nothing scaled yet, or already restored: calling again does nothing.
        if (_scaledPanel == null) return;
        _scaledPanel.referenceResolution = _origReference;
        _scaledPanel.scale = _origScale;
        // Cleared so a later call for the same panel captures its values afresh.
        _scaledPanel = null;
    }

    // ---- Audio ----
    public static float MasterVolume = 0.75f;
    public static float EngineVolume = 1.0f;
    public static float DynoVolume = 1.0f;
    public static float StarterVolume = 1.0f;

    // ---- Graphics ----
    public static bool Fullscreen = true;
    public static bool VSync = true;
    public static int QualityLevel = 2;   // 0=Low, 1=Medium, 2=High, 3=Ultra
    public static int ShadowLevel = 2;   // 0=Off, 1=Low, 2=Medium, 3=High
    public static int AALevel = 2;        // 0=Off, 1=2x, 2=4x, 3=8x MSAA

    public static readonly string[] QualityNames = { "Low", "Medium", "High", "Ultra" };
    public static readonly string[] ShadowNames = { "Off", "Low", "Medium", "High" };
    public static readonly string[] AANames = { "Off", "2x", "4x", "8x" };
    private static readonly int[] AAValues = { 0, 2, 4, 8 };
    /// <summary>
    /// Index 0 is never used for resolution because level 0 disables shadows in Apply.
    /// </summary>
    private static readonly ShadowResolution[] ShadowResValues = { ShadowResolution.Low, ShadowResolution.Low, ShadowResolution.Medium, ShadowResolution.High };

    // ---- Sim ----
    public static float WarmupTimeScale = 1.0f;   // multiplier
    public static float DamageTimeScale = 1.0f;   // multiplier
    public static float ThrottleChangeRate = 50f;  // %/s
    public static float LoadChangeRate = 50f;      // %/s

    private static bool _loaded = false;
    /// <summary>
    /// Declared here but set only with _origReference in ApplyUIScale.
    /// </summary>
    private static float _origScale = 1f;

    /// <summary>Load from PlayerPrefs. Only the first call has an effect.</summary>
    public static void Load()
    {
        if (_loaded) return;
        // Set before reading so a nested call through UnitPreferences cannot load twice.
        _loaded = true;

        MouseSensitivity = PlayerPrefs.GetFloat("opt_MouseSensitivity", 1.0f);
        CursorSpeed = PlayerPrefs.GetFloat("opt_CursorSpeed", 1.0f);
        InvertY = PlayerPrefs.GetInt("opt_InvertY", 0) == 1;
        ShowTooltips = PlayerPrefs.GetInt("opt_ShowTooltips", 1) == 1;
        UIScale = PlayerPrefs.GetFloat("opt_UIScale", 1.0f);
        WarmupTimeScale = PlayerPrefs.GetFloat("opt_WarmupTimeScale", 1.0f);
        DamageTimeScale = PlayerPrefs.GetFloat("opt_DamageTimeScale", 1.0f);
        ThrottleChangeRate = PlayerPrefs.GetFloat("opt_ThrottleChangeRate", 50f);
        LoadChangeRate = PlayerPrefs.GetFloat("opt_LoadChangeRate", 50f);
        MasterVolume = PlayerPrefs.GetFloat("opt_MasterVolume", 0.75f);
        EngineVolume = PlayerPrefs.GetFloat("opt_EngineVolume", 1.0f);
        DynoVolume = PlayerPrefs.GetFloat("opt_DynoVolume", 1.0f);
        StarterVolume = PlayerPrefs.GetFloat("opt_StarterVolume", 1.0f);
        // With no stored key, the current screen mode is kept rather than forcing fullscreen.
        Fullscreen = PlayerPrefs.GetInt("opt_Fullscreen", Screen.fullScreen ? 1 : 0) == 1;
        VSync = PlayerPrefs.GetInt("opt_VSync", 1) == 1;
        // Stored levels are not range-checked here; Apply skips any that fall outside its tables.
        QualityLevel = PlayerPrefs.GetInt("opt_QualityLevel", 2);
        ShadowLevel = PlayerPrefs.GetInt("opt_ShadowLevel", 2);
        AALevel = PlayerPrefs.GetInt("opt_AALevel", 2);
        UnitPreferences.Load();
    }

    /// <summary>Reset every setting to its default, persist, and reload.</summary>
    public static void ResetToDefaults()
    {
        // Clear only this class's keys (not DeleteAll) so Load's defaults apply.
        foreach (var key in PrefKeys) PlayerPrefs.DeleteKey(key);
        UnitPreferences.ResetToDefaults();
        PlayerPrefs.Save();

        // Load returns early once loaded, so the flag must be cleared for the defaults to be read
        // back.
        _loaded = false;
        Load();
    }

    // Every key this class owns — kept in sync with Save/Load above. Named keys
    // (not DeleteAll) so ResetToDefaults leaves other prefs intact.
    private static readonly string[] PrefKeys =
    {
        "opt_MouseSensitivity", "opt_CursorSpeed", "opt_InvertY", "opt_ShowTooltips",
        "opt_UIScale", "opt_WarmupTimeScale", "opt_DamageTimeScale",
        "opt_ThrottleChangeRate", "opt_LoadChangeRate",
        "opt_MasterVolume", "opt_EngineVolume", "opt_DynoVolume", "opt_StarterVolume",
        "opt_Fullscreen", "opt_VSync", "opt_QualityLevel", "opt_ShadowLevel", "opt_AALevel",
    };

    /// <summary>
    /// Each key must match the one Load reads and appear in PrefKeys, or ResetToDefaults will miss
    /// it.
    /// </summary>
    public static void Save()
    {
        PlayerPrefs.SetFloat("opt_MouseSensitivity", MouseSensitivity);
        PlayerPrefs.SetFloat("opt_CursorSpeed", CursorSpeed);
        PlayerPrefs.SetInt("opt_InvertY", InvertY ? 1 : 0);
        PlayerPrefs.SetInt("opt_ShowTooltips", ShowTooltips ? 1 : 0);
        PlayerPrefs.SetFloat("opt_UIScale", UIScale);
        PlayerPrefs.SetFloat("opt_WarmupTimeScale", WarmupTimeScale);
        PlayerPrefs.SetFloat("opt_DamageTimeScale", DamageTimeScale);
        PlayerPrefs.SetFloat("opt_ThrottleChangeRate", ThrottleChangeRate);
        PlayerPrefs.SetFloat("opt_LoadChangeRate", LoadChangeRate);
        PlayerPrefs.SetFloat("opt_MasterVolume", MasterVolume);
        PlayerPrefs.SetFloat("opt_EngineVolume", EngineVolume);
        PlayerPrefs.SetFloat("opt_DynoVolume", DynoVolume);
        PlayerPrefs.SetFloat("opt_StarterVolume", StarterVolume);
        PlayerPrefs.SetInt("opt_Fullscreen", Fullscreen ? 1 : 0);
        PlayerPrefs.SetInt("opt_VSync", VSync ? 1 : 0);
        PlayerPrefs.SetInt("opt_QualityLevel", QualityLevel);
        PlayerPrefs.SetInt("opt_ShadowLevel", ShadowLevel);
        PlayerPrefs.SetInt("opt_AALevel", AALevel);
        UnitPreferences.Save();
        // Flushes to disk; the Set calls above alone may be lost if the process ends.
        PlayerPrefs.Save();
    }

    /// <summary>Apply settings to the given audio sources and to the display and graphics quality.</summary>
    public static void Apply(
        EngineSoundSynthV4 engineSound = null,
        DynoSoundSynth dynoSound = null,
        StarterSoundSynth starterSound = null)
    {
        if (engineSound != null)
            engineSound.GetComponent<AudioSource>().volume = MasterVolume * EngineVolume;
        if (dynoSound != null)
            dynoSound.outputVolume = 0.24f * MasterVolume * DynoVolume;
        if (starterSound != null)
            starterSound.outputVolume = 0.55f * MasterVolume * StarterVolume;

        Screen.fullScreen = Fullscreen;
        // Set the preset first, because it overwrites the VSync, shadow and antialiasing values set
        // below it.
        if (QualityLevel >= 0 && QualityLevel < QualityNames.Length)
            QualitySettings.SetQualityLevel(QualityLevel, applyExpensiveChanges: true);
        QualitySettings.vSyncCount = VSync ? 1 : 0;
        if (ShadowLevel >= 0 && ShadowLevel < ShadowResValues.Length)
        {
            if (ShadowLevel == 0)
                QualitySettings.shadows = ShadowQuality.Disable;
            else
            {
                QualitySettings.shadows = ShadowQuality.All;
                QualitySettings.shadowResolution = ShadowResValues[ShadowLevel];
            }
        }
        // Level 2 maps to 4 samples.
        if (AALevel >= 0 && AALevel < AAValues.Length)
            QualitySettings.antiAliasing = AAValues[AALevel];
    }
}
