using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// PlayerPrefs persistence for the user-unit layer. DISPLAY STATE ONLY.
///
/// Values are STABLE STRING IDS, never enum ordinals.
/// </summary>
public static class UnitPreferences
{
    const string KEY_PRESET = "opt_UnitPreset";
    const string KEY_PREFIX = "opt_Unit_";

    static readonly Dictionary<UnitQuantity, string> _selected = new Dictionary<UnitQuantity, string>();
    static string _presetId = UnitCatalog.PRESET_METRIC;
    static bool _loaded;

    /// <summary>The tracked preset: "metric", "imperial", or "custom".
    /// Display preference only.</summary>
    public static string PresetId { get { EnsureLoaded(); return _presetId; } }

    public static string GetUnitId(UnitQuantity q)
    {
        EnsureLoaded();
        // A follower has no key of its own, so it always reads its leader's pick.
        q = UnitCatalog.LeaderOf(q);    // a follower has no stored pick of its own
        return _selected.TryGetValue(q, out var id) ? id : UnitCatalog.Default(q).id;
    }

    /// <summary>Load the preset + personalization. Idempotent.</summary>
    public static void Load()
    {
        if (_loaded) return;
        // Set before reading, so GetUnitId calls made during loading do not load again.
        _loaded = true;

        // Metric baseline first.
        foreach (var kv in UnitCatalog.Metric.units) _selected[kv.Key] = kv.Value;

        // A saved pick survives; an id this build does not know is ignored, so that
        // quantity stays at metric.
        foreach (var q in UnitCatalog.Persisted)
        {
            string saved = PlayerPrefs.GetString(KEY_PREFIX + q, "");
            // An empty or unknown saved id fails Contains and keeps the metric value.
            if (UnitCatalog.Contains(q, saved)) _selected[q] = saved;
        }

        var p = PlayerPrefs.GetString(KEY_PRESET, UnitCatalog.PRESET_METRIC);
        // Any unrecognised saved preset string becomes metric, even when the unit picks themselves
        // differ.
        _presetId = (p == UnitCatalog.PRESET_CUSTOM || UnitCatalog.FindPreset(p) != null) ? p : UnitCatalog.PRESET_METRIC;
    }

    /// <summary>Delete this class's own unit keys, rebuild the metric baseline, and only
    /// then notify — so a subscriber reads the metric pick.</summary>
    public static void ResetToDefaults()
    {
        PlayerPrefs.DeleteKey(KEY_PRESET);
        foreach (var q in UnitCatalog.Persisted) PlayerPrefs.DeleteKey(KEY_PREFIX + q);
        _selected.Clear();
        // Clearing the flag is the only way Load runs again; without it the deleted keys would
        // still be held in memory.
        _loaded = false;                    // force a re-read of the baseline just deleted
        Load();
        DisplayUnits.NotifyChanged();
    }

    public static void Save()
    {
        EnsureLoaded();
        PlayerPrefs.SetString(KEY_PRESET, _presetId);
        // Writes every persisted quantity, even untouched defaults, so a later change to the
        // catalog default does not move a saved choice.
        foreach (var q in UnitCatalog.Persisted) PlayerPrefs.SetString(KEY_PREFIX + q, GetUnitId(q));
    }

    /// <summary>
    /// Apply a metric/imperial preset. Display preference only. An unknown preset id is a no-op.
    /// </summary>
    public static void ApplyPreset(string presetId)
    {
        EnsureLoaded();
        var p = UnitCatalog.FindPreset(presetId);
        if (p == null) return;

        foreach (var kv in p.units) _selected[kv.Key] = kv.Value;
        _presetId = p.id;
        // Nothing is saved here; Save must be called for the choice to persist.
        DisplayUnits.NotifyChanged();
    }

    static string MatchPreset()
    {
        foreach (var p in UnitCatalog.Presets)
        {
            bool all = true;
            foreach (var kv in p.units)
                if (GetUnitId(kv.Key) != kv.Value) { all = false; break; }
            if (all) return p.id;
        }
        return UnitCatalog.PRESET_CUSTOM;
    }

    /// <summary>Change one quantity's unit. Flips the preset to Custom when the result no
    /// longer matches either preset. Option id NOT in this build's catalog = ignored entirely.</summary>
    public static void SetUnit(UnitQuantity q, string unitId)
    {
        EnsureLoaded();
        q = UnitCatalog.LeaderOf(q);            // a follower sets its leader
        if (!UnitCatalog.Contains(q, unitId)) return;     // unknown id: no-op
        // Re-selecting the current unit does not notify, so Revision does not change.
        if (GetUnitId(q) == unitId) return;

        _selected[q] = unitId;
        // Returning to a pick set that matches a preset switches back from Custom to that preset.
        _presetId = MatchPreset();
        DisplayUnits.NotifyChanged();
    }

    static void EnsureLoaded() { if (!_loaded) Load(); }

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Without this a second play session would keep the first session's state and
        // Load() would return early.
        _loaded = false;
        _selected.Clear();
        _presetId = UnitCatalog.PRESET_METRIC;
    }
}
