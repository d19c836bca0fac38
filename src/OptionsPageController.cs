/*
 * Binds an options screen built with UI Toolkit to the static GameSettings and UnitPreferences
 * stores. Initialize runs once: it loads saved settings, finds the tab buttons, panels, sliders,
 * toggles and dropdowns by element name, and fills the dropdown choices. It then registers change
 * callbacks and pushes the stored values into the controls without firing those callbacks. Each
 * callback writes one setting, refreshes its value label and calls ApplyAndSave, which pushes the
 * settings to the three sound synths and the panel scale and then persists them. The sub-tab
 * buttons show one panel at a time by toggling the "active" and "hidden" classes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class OptionsPageController : MonoBehaviour
{
    /// <summary>
    /// Every control is queried from this document's root, and its panelSettings receive the UI
    /// scale in ApplyAndSave.
    /// </summary>
    [SerializeField] private UIDocument uiDocument;
    /// <summary>
    /// This and the dyno and starter synths are handed to GameSettings.Apply on every change, so
    /// volume edits take effect immediately.
    /// </summary>
    [SerializeField] private EngineSoundSynthV4 engineSound;
    [SerializeField] private DynoSoundSynth dynoSound;
    [SerializeField] private StarterSoundSynth starterSound;
    /// <summary>
    /// Optional in the inspector: Initialize searches the scene when it is unassigned, and the
    /// operating-temperature button does nothing if it is still null.
    /// </summary>
    [SerializeField] private ThermalManager thermalManager;

    /// <summary>
    /// Stops a second Initialize call from registering every callback again and appending duplicate
    /// rows to _unitFields.
    /// </summary>
    private bool _initialized;

    // Sub-tab buttons
    private Button _tabGameplay, _tabControls, _tabAudio, _tabGraphics;
    // Panels
    private VisualElement _panelGameplay, _panelControls, _panelAudio, _panelGraphics;

    // Gameplay
    private Slider _mouseSensitivity;
    private Label _mouseSensitivityVal;
    private Slider _cursorSpeed;
    private Label _cursorSpeedVal;
    private Toggle _invertY;
    private Toggle _showTooltips;
    private Slider _uiScale;
    private Label _uiScaleVal;
    private Slider _throttleRate, _loadRate, _warmupSpeed, _damageRate;
    private Label _throttleRateVal, _loadRateVal, _warmupSpeedVal, _damageRateVal;
    private Button _setOperatingTemp;

    // Audio
    private Slider _masterVolume, _engineVolume, _dynoVolume, _starterVolume;
    private Label _masterVolumeVal, _engineVolumeVal, _dynoVolumeVal, _starterVolumeVal;

    // Graphics
    private Toggle _fullscreen;
    private Toggle _vsync;
    private DropdownField _qualityLevel, _shadowQuality, _antiAliasing;

    // Unit preferences: one dropdown per quantity, plus the preset selector.
    private DropdownField _unitPreset;
    /// <summary>
    /// Pairs each unit quantity with the name of its dropdown element; a row whose element is not
    /// found is skipped rather than treated as an error.
    /// </summary>
    private static readonly (UnitQuantity quantity, string elementName)[] UnitRows =
    {
        (UnitQuantity.PressureAbs, "opt-unit-pressure-abs"),
        (UnitQuantity.PressureGauge, "opt-unit-pressure-gauge"),
        (UnitQuantity.Temperature, "opt-unit-temperature"),
        (UnitQuantity.Torque, "opt-unit-torque"),
        (UnitQuantity.Power, "opt-unit-power"),
        (UnitQuantity.Mixture, "opt-unit-mixture"),
    };
    /// <summary>
    /// Holds only the dropdowns that were actually found, in UnitRows order; SyncUnitFields and the
    /// per-quantity callbacks iterate this list.
    /// </summary>
    private readonly List<(UnitQuantity quantity, DropdownField dropdown)> _unitFields = new();

    // Damage slider positions below this value turn wear off.
    private const float DamageSliderOffBelow = 0.05f;

    /// <summary>
    /// Must run before the page is used. Apart from the preset and unit dropdowns, every queried
    /// element is dereferenced without a null check, so a missing tab, panel or control throws
    /// here. It does not call ShowSubTab, so which panel starts visible depends on the classes the
    /// layout already carries.
    /// </summary>
    public void Initialize()
    {
        if (_initialized) return;
        _initialized = true;

        // Must come before SyncUIFromSettings, which reads GameSettings to position the controls.
        GameSettings.Load();

        var root = uiDocument.rootVisualElement;

        _tabGameplay = root.Q<Button>("options-tab-gameplay");
        _tabControls = root.Q<Button>("options-tab-controls");
        _tabAudio = root.Q<Button>("options-tab-audio");
        _tabGraphics = root.Q<Button>("options-tab-graphics");

        _panelGameplay = root.Q<VisualElement>("options-panel-gameplay");
        _panelControls = root.Q<VisualElement>("options-panel-controls");
        _panelAudio = root.Q<VisualElement>("options-panel-audio");
        _panelGraphics = root.Q<VisualElement>("options-panel-graphics");

        // Gameplay
        _mouseSensitivity = root.Q<Slider>("opt-mouse-sensitivity");
        _mouseSensitivityVal = root.Q<Label>("opt-mouse-sensitivity-val");
        _cursorSpeed = root.Q<Slider>("opt-cursor-speed");
        _cursorSpeedVal = root.Q<Label>("opt-cursor-speed-val");
        _invertY = root.Q<Toggle>("opt-invert-y");
        _showTooltips = root.Q<Toggle>("opt-show-tooltips");
        _uiScale = root.Q<Slider>("opt-ui-scale");
        _uiScaleVal = root.Q<Label>("opt-ui-scale-val");
        _throttleRate = root.Q<Slider>("opt-throttle-rate");
        _throttleRateVal = root.Q<Label>("opt-throttle-rate-val");
        _loadRate = root.Q<Slider>("opt-load-rate");
        _loadRateVal = root.Q<Label>("opt-load-rate-val");
        _warmupSpeed = root.Q<Slider>("opt-warmup-speed");
        _warmupSpeedVal = root.Q<Label>("opt-warmup-speed-val");
        _damageRate = root.Q<Slider>("opt-damage-rate");
        _damageRateVal = root.Q<Label>("opt-damage-rate-val");
        _setOperatingTemp = root.Q<Button>("opt-set-operating-temp");

        // Operating temperature lives on ThermalManager, not in GameSettings:
        // resolve it from the scene if it wasn't assigned.
        if (thermalManager == null)
            thermalManager = Object.FindFirstObjectByType<ThermalManager>();

        // Audio
        _masterVolume = root.Q<Slider>("opt-master-volume");
        _masterVolumeVal = root.Q<Label>("opt-master-volume-val");
        _engineVolume = root.Q<Slider>("opt-engine-volume");
        _engineVolumeVal = root.Q<Label>("opt-engine-volume-val");
        _dynoVolume = root.Q<Slider>("opt-dyno-volume");
        _dynoVolumeVal = root.Q<Label>("opt-dyno-volume-val");
        _starterVolume = root.Q<Slider>("opt-starter-volume");
        _starterVolumeVal = root.Q<Label>("opt-starter-volume-val");

        // Graphics
        _fullscreen = root.Q<Toggle>("opt-fullscreen");
        _vsync = root.Q<Toggle>("opt-vsync");
        _qualityLevel = root.Q<DropdownField>("opt-quality-level");
        _shadowQuality = root.Q<DropdownField>("opt-shadow-quality");
        _antiAliasing = root.Q<DropdownField>("opt-anti-aliasing");

        // Choices are filled before SyncUIFromSettings sets values by name. The graphics callbacks
        // store the dropdown index, so the position of each name must equal the level it stands
        // for.
        _qualityLevel.choices = new List<string>(GameSettings.QualityNames);
        _shadowQuality.choices = new List<string>(GameSettings.ShadowNames);
        _antiAliasing.choices = new List<string>(GameSettings.AANames);

        _unitPreset = root.Q<DropdownField>("opt-unit-preset");
        if (_unitPreset != null)
        {
            var presetChoices = new List<string>();
            foreach (var preset in UnitCatalog.Presets) presetChoices.Add(preset.displayName);
            // "Custom" is appended after every preset, so its index equals Presets.Length and the
            // preset callback treats it as out of range.
            presetChoices.Add("Custom");
            _unitPreset.choices = presetChoices;
        }
        foreach (var (quantity, elementName) in UnitRows)
        {
            var dropdown = root.Q<DropdownField>(elementName);
            if (dropdown == null) continue;
            var choices = new List<string>();
            // Choices keep the order of UnitCatalog.Options, so a dropdown index maps straight
            // back to an option in the per-quantity callback.
            foreach (var unit in UnitCatalog.Options(quantity)) choices.Add(unit.displayName);
            dropdown.choices = choices;
            _unitFields.Add((quantity, dropdown));
        }

        // Sub-tab switching
        _tabGameplay.clicked += () => ShowSubTab("gameplay");
        _tabControls.clicked += () => ShowSubTab("controls");
        _tabAudio.clicked += () => ShowSubTab("audio");
        _tabGraphics.clicked += () => ShowSubTab("graphics");

        // Callbacks
        WireCallbacks();

        // Sync UI from saved settings
        SyncUIFromSettings();
    }

    /// <summary>
    /// Clears every tab and panel first, then enables the one named. An unrecognised name leaves
    /// all panels hidden and no tab marked active.
    /// </summary>
    private void ShowSubTab(string tab)
    {
        _tabGameplay.RemoveFromClassList("active");
        _tabControls.RemoveFromClassList("active");
        _tabAudio.RemoveFromClassList("active");
        _tabGraphics.RemoveFromClassList("active");

        _panelGameplay.AddToClassList("hidden");
        _panelControls.AddToClassList("hidden");
        _panelAudio.AddToClassList("hidden");
        _panelGraphics.AddToClassList("hidden");

        switch (tab)
        {
            case "gameplay":
                _tabGameplay.AddToClassList("active");
                _panelGameplay.RemoveFromClassList("hidden");
                break;
            case "controls":
                _tabControls.AddToClassList("active");
                _panelControls.RemoveFromClassList("hidden");
                break;
            case "audio":
                _tabAudio.AddToClassList("active");
                _panelAudio.RemoveFromClassList("hidden");
                break;
            case "graphics":
                _tabGraphics.AddToClassList("active");
                _panelGraphics.RemoveFromClassList("hidden");
                break;
        }
    }

    private void WireCallbacks()
    {
        // Gameplay — SetValueWithoutNotify snaps the displayed thumb position
        // to the same 0.1 step the stored value uses.
        _mouseSensitivity.RegisterValueChangedCallback(evt =>
        {
            // Stored as given, with no rounding; only the label limits it to one decimal.
            GameSettings.MouseSensitivity = evt.newValue;
            _mouseSensitivityVal.text = evt.newValue.ToString("F1");
            ApplyAndSave();
        });

        _cursorSpeed.RegisterValueChangedCallback(evt =>
        {
            // Rounds to one decimal, e.g. 1.26 becomes 12.6, rounds to 13 and gives 1.3. Setting
            // the thumb without notify avoids re-entering this callback.
            float snapped = Mathf.Round(evt.newValue * 10f) / 10f;
            GameSettings.CursorSpeed = snapped;
            _cursorSpeed.SetValueWithoutNotify(snapped);
            _cursorSpeedVal.text = snapped.ToString("F1");
            ApplyAndSave();
        });

        _invertY.RegisterValueChangedCallback(evt =>
        {
            GameSettings.InvertY = evt.newValue;
            ApplyAndSave();
        });

        _showTooltips.RegisterValueChangedCallback(evt =>
        {
            GameSettings.ShowTooltips = evt.newValue;
            ApplyAndSave();
        });

        _uiScale.RegisterValueChangedCallback(evt =>
        {
            float snapped = Mathf.Round(evt.newValue * 10f) / 10f;
            GameSettings.UIScale = snapped;
            _uiScale.SetValueWithoutNotify(snapped);
            _uiScaleVal.text = snapped.ToString("F1");
            ApplyAndSave();
        });

        _throttleRate.RegisterValueChangedCallback(evt =>
        {
            // Stored as whole percent per second, e.g. 37.6 becomes 38. The thumb itself is left
            // unrounded.
            GameSettings.ThrottleChangeRate = Mathf.Round(evt.newValue);
            _throttleRateVal.text = $"{GameSettings.ThrottleChangeRate:F0} %/s";
            ApplyAndSave();
        });

        _loadRate.RegisterValueChangedCallback(evt =>
        {
            GameSettings.LoadChangeRate = Mathf.Round(evt.newValue);
            _loadRateVal.text = $"{GameSettings.LoadChangeRate:F0} %/s";
            ApplyAndSave();
        });

        _warmupSpeed.RegisterValueChangedCallback(evt =>
        {
            // Rounds to half steps, e.g. 2.3 becomes 4.6, rounds to 5 and gives 2.5.
            GameSettings.WarmupTimeScale = Mathf.Round(evt.newValue * 2f) / 2f;
            _warmupSpeedVal.text = FormatWarmupSpeed(GameSettings.WarmupTimeScale);
            ApplyAndSave();
        });

        _damageRate.RegisterValueChangedCallback(evt =>
        {
            // The stored value is the converted scale, not the slider position, e.g. position 2.2
            // gives 10^1.2 ≈ 15.85, which rounds to 16.
            GameSettings.DamageTimeScale = DamageSliderToScale(evt.newValue);
            _damageRateVal.text = FormatDamageRate(GameSettings.DamageTimeScale);
            ApplyAndSave();
        });

        _setOperatingTemp.clicked += () =>
        {
            // The null-conditional call makes the button a no-op when no ThermalManager was
            // assigned or found.
            thermalManager?.SetOperatingTemperature();
        };

        // Unit preferences. The preset dropdown applies a preset (the Custom
        // entry applies nothing); a per-quantity dropdown sets that unit alone.
        if (_unitPreset != null)
            _unitPreset.RegisterValueChangedCallback(evt =>
            {
                // Uses the index rather than the label. Choosing Custom applies nothing, so
                // SyncUnitFields then shows whatever preset id UnitPreferences already holds.
                int index = _unitPreset.index;
                if (index >= 0 && index < UnitCatalog.Presets.Length)
                    UnitPreferences.ApplyPreset(UnitCatalog.Presets[index].id);
                // Refreshes the per-quantity dropdowns so they show the units the preset just set.
                SyncUnitFields();
                ApplyAndSave();
            });

        foreach (var (quantity, dropdown) in _unitFields)
        {
            var quantityLocal = quantity;
            var dropdownLocal = dropdown;
            dropdown.RegisterValueChangedCallback(evt =>
            {
                // Valid because the choices were built from this same Options list in the same
                // order; an index of -1 or beyond the list changes nothing.
                var options = UnitCatalog.Options(quantityLocal);
                int index = dropdownLocal.index;
                if (index >= 0 && index < options.Count)
                    UnitPreferences.SetUnit(quantityLocal, options[index].id);
                // Re-reads every dropdown, so the preset selector reflects whatever preset id
                // UnitPreferences holds after the single-unit change.
                SyncUnitFields();
                ApplyAndSave();
            });
        }

        // Audio
        _masterVolume.RegisterValueChangedCallback(evt =>
        {
            GameSettings.MasterVolume = evt.newValue;
            // The label shows the stored fraction as a percent, e.g. 0.756 displays "76%".
            _masterVolumeVal.text = $"{evt.newValue * 100:F0}%";
            ApplyAndSave();
        });

        _engineVolume.RegisterValueChangedCallback(evt =>
        {
            GameSettings.EngineVolume = evt.newValue;
            _engineVolumeVal.text = $"{evt.newValue * 100:F0}%";
            ApplyAndSave();
        });

        _dynoVolume.RegisterValueChangedCallback(evt =>
        {
            GameSettings.DynoVolume = evt.newValue;
            _dynoVolumeVal.text = $"{evt.newValue * 100:F0}%";
            ApplyAndSave();
        });

        _starterVolume.RegisterValueChangedCallback(evt =>
        {
            GameSettings.StarterVolume = evt.newValue;
            _starterVolumeVal.text = $"{evt.newValue * 100:F0}%";
            ApplyAndSave();
        });

        // Graphics
        _fullscreen.RegisterValueChangedCallback(evt =>
        {
            GameSettings.Fullscreen = evt.newValue;
            ApplyAndSave();
        });

        _vsync.RegisterValueChangedCallback(evt =>
        {
            GameSettings.VSync = evt.newValue;
            ApplyAndSave();
        });

        _qualityLevel.RegisterValueChangedCallback(evt =>
        {
            // Stores the position in the choice list, which by construction matches the order of
            // GameSettings.QualityNames.
            GameSettings.QualityLevel = _qualityLevel.index;
            ApplyAndSave();
        });

        _shadowQuality.RegisterValueChangedCallback(evt =>
        {
            GameSettings.ShadowLevel = _shadowQuality.index;
            ApplyAndSave();
        });

        _antiAliasing.RegisterValueChangedCallback(evt =>
        {
            GameSettings.AALevel = _antiAliasing.index;
            ApplyAndSave();
        });
    }

    /// <summary>
    /// Uses SetValueWithoutNotify throughout, so loading does not trigger ApplyAndSave. Each label
    /// is therefore written explicitly, since no callback runs to set it.
    /// </summary>
    private void SyncUIFromSettings()
    {
        _mouseSensitivity.SetValueWithoutNotify(GameSettings.MouseSensitivity);
        _mouseSensitivityVal.text = GameSettings.MouseSensitivity.ToString("F1");

        _cursorSpeed.SetValueWithoutNotify(GameSettings.CursorSpeed);
        _cursorSpeedVal.text = GameSettings.CursorSpeed.ToString("F1");

        _invertY.SetValueWithoutNotify(GameSettings.InvertY);
        _showTooltips.SetValueWithoutNotify(GameSettings.ShowTooltips);

        _uiScale.SetValueWithoutNotify(GameSettings.UIScale);
        _uiScaleVal.text = GameSettings.UIScale.ToString("F1");

        _throttleRate.SetValueWithoutNotify(GameSettings.ThrottleChangeRate);
        _throttleRateVal.text = $"{GameSettings.ThrottleChangeRate:F0} %/s";

        _loadRate.SetValueWithoutNotify(GameSettings.LoadChangeRate);
        _loadRateVal.text = $"{GameSettings.LoadChangeRate:F0} %/s";

        _warmupSpeed.SetValueWithoutNotify(GameSettings.WarmupTimeScale);
        _warmupSpeedVal.text = FormatWarmupSpeed(GameSettings.WarmupTimeScale);

        // The slider holds a log position, so the saved scale is converted back, e.g. 16 gives
        // log10(16) + 1 ≈ 2.2.
        _damageRate.SetValueWithoutNotify(DamageScaleToSlider(GameSettings.DamageTimeScale));
        _damageRateVal.text = FormatDamageRate(GameSettings.DamageTimeScale);

        _masterVolume.SetValueWithoutNotify(GameSettings.MasterVolume);
        _masterVolumeVal.text = $"{GameSettings.MasterVolume * 100:F0}%";

        _engineVolume.SetValueWithoutNotify(GameSettings.EngineVolume);
        _engineVolumeVal.text = $"{GameSettings.EngineVolume * 100:F0}%";

        _dynoVolume.SetValueWithoutNotify(GameSettings.DynoVolume);
        _dynoVolumeVal.text = $"{GameSettings.DynoVolume * 100:F0}%";

        _starterVolume.SetValueWithoutNotify(GameSettings.StarterVolume);
        _starterVolumeVal.text = $"{GameSettings.StarterVolume * 100:F0}%";

        _fullscreen.SetValueWithoutNotify(GameSettings.Fullscreen);
        _vsync.SetValueWithoutNotify(GameSettings.VSync);
        // The clamp keeps an out-of-range saved level from indexing past the names array, e.g. a
        // level of 7 with four names selects the last one.
        _qualityLevel.SetValueWithoutNotify(GameSettings.QualityNames[Mathf.Clamp(GameSettings.QualityLevel, 0, GameSettings.QualityNames.Length - 1)]);
        _shadowQuality.SetValueWithoutNotify(GameSettings.ShadowNames[Mathf.Clamp(GameSettings.ShadowLevel, 0, GameSettings.ShadowNames.Length - 1)]);
        _antiAliasing.SetValueWithoutNotify(GameSettings.AANames[Mathf.Clamp(GameSettings.AALevel, 0, GameSettings.AANames.Length - 1)]);

        SyncUnitFields();
    }

    // Reads the current unit selection back into every dropdown by displayName,
    // showing "Custom" when the preset id doesn't match a known preset.
    private void SyncUnitFields()
    {
        if (_unitPreset != null)
        {
            var preset = UnitCatalog.FindPreset(UnitPreferences.PresetId);
            _unitPreset.SetValueWithoutNotify(preset?.displayName ?? "Custom");
        }

        foreach (var (quantity, dropdown) in _unitFields)
            dropdown.SetValueWithoutNotify(DisplayUnits.Current(quantity).displayName);
    }

    /// <summary>
    /// The 1.01 tolerance treats 1.0, and anything below it, as realistic; 2.5 shows "2.5x".
    /// </summary>
    private static string FormatWarmupSpeed(float scale) =>
        scale <= 1.01f ? "1.0x (realistic)" : $"{scale:F1}x";

    // Log scale over the damage rate's wide useful range (0 / 0.1x..100x):
    // below 0.05 is off, under 1x rounds to 0.1 steps, 1-10x rounds to
    // 0.5 steps, 10x and above rounds to whole numbers.
    private static float DamageSliderToScale(float pos)
    {
        if (pos < DamageSliderOffBelow) return 0f;
        // Position maps to 10^(pos-1): pos 1 gives 1x, pos 0.5 gives about 0.316, which rounds to
        // 0.3, and pos 3 gives 100x. At pos 0.05 the raw value is about 0.112, and the Max keeps
        // the result at 0.1 or above.
        float raw = Mathf.Pow(10f, pos - 1f);
        if (raw < 1f) return Mathf.Max(0.1f, Mathf.Round(raw * 10f) / 10f);
        if (raw < 10f) return Mathf.Round(raw * 2f) / 2f;
        return Mathf.Round(raw);
    }

    // Inverse of DamageSliderToScale (up to rounding), so SyncUIFromSettings
    // can restore the thumb position from a saved scale.
    private static float DamageScaleToSlider(float scale)
    {
        // Zero or negative maps to position 0, the off region. Otherwise the result is clamped to
        // 0.05..3, e.g. 0.1 gives 0, which is raised to 0.05 and converts back to 0.1x.
        if (scale <= 0f) return 0f;
        return Mathf.Clamp(Mathf.Log10(scale) + 1f, DamageSliderOffBelow, 3f);
    }

    private static string FormatDamageRate(float scale)
    {
        // Zero from the off region reads OFF. Values within 0.01 of 1 read as realistic. From 10x
        // up the label drops the decimals, e.g. 16 gives "16x", while 2.5 gives "2.5x".
        if (scale < 0.01f) return "OFF (no wear)";
        if (Mathf.Abs(scale - 1f) < 0.01f) return "1.0x (realistic)";
        if (scale >= 10f) return $"{scale:F0}x";
        return $"{scale:F1}x";
    }

    /// <summary>
    /// Runs after every change event, so each step of a slider drag re-applies and saves the whole
    /// settings set. Apply and ApplyUIScale run before Save, so the new values take effect before
    /// they are persisted.
    /// </summary>
    private void ApplyAndSave()
    {
        GameSettings.Apply(engineSound, dynoSound, starterSound);
        GameSettings.ApplyUIScale(uiDocument.panelSettings);
        GameSettings.Save();
    }
}
