using UnityEngine;

/// <summary>
/// The cross-scene packet for the scenarios feature. It is static so that the reloaded scene can
/// read which scenario and step are pending.
///
/// Default is PendingScenarioId==null: Free Tune.
/// </summary>
public static class ScenarioSession
{
    /// <summary>
    /// Survives scene reloads only because it is static; a domain reload or app restart clears it
    /// back to Free Tune.
    /// </summary>
    public static string PendingScenarioId { get; private set; }
    public static int PendingStepIndex { get; private set; }

    /// <summary>
    /// An empty id counts as inactive as well as null, so Begin with an empty string is the same as
    /// no scenario.
    /// </summary>
    public static bool Active => !string.IsNullOrEmpty(PendingScenarioId);

    // Progress persistence: whether the first-run prompt was shown and which scenarios are complete.
    const string PrefFirstRunPrompt = "scenario_firstRunPromptShown";
    const string PrefDonePrefix = "scenario_done_";

    /// <summary>
    /// Cached after the first successful load; while the asset is missing, every read of Catalog
    /// retries the load and logs again.
    /// </summary>
    static ScenarioCatalog _catalog;

    /// <summary>Null when the asset is missing from Resources — callers must treat that as "no catalog".</summary>
    public static ScenarioCatalog Catalog
    {
        get
        {
            if (_catalog == null)
            {
                _catalog = Resources.Load<ScenarioCatalog>("ScenarioCatalog");
                if (_catalog == null)
                    Debug.LogWarning("[Scenario] No catalog at Resources/ScenarioCatalog.asset — Scenarios mode is unavailable.");
            }
            return _catalog;
        }
    }

    public static ScenarioDefinition Resolve()
    {
        if (!Active) return null;
        // A stale id from a removed scenario yields null here, and the id stays pending until End
        // is called.
        var def = Catalog != null ? Catalog.Find(PendingScenarioId) : null;
        if (def == null) Debug.LogWarning($"[Scenario] Pending id '{PendingScenarioId}' is not in the catalog. Falling back to Free Tune.");
        return def;
    }

    public static void Begin(ScenarioDefinition def, int stepIndex = 0)
    {
        if (def == null) { End(); return; }
        PendingScenarioId = def.scenarioId;
        // Negative step indices clamp to 0; there is no upper bound, so callers must check against
        // the step count.
        PendingStepIndex = Mathf.Max(0, stepIndex);
    }

    public static void Begin(string scenarioId, int stepIndex = 0)
    {
        // Unlike the definition overload, this never ends the session on null, and the id is not
        // checked against the catalog.
        PendingScenarioId = scenarioId;
        PendingStepIndex = Mathf.Max(0, stepIndex);
    }

    /// <summary>
    /// Record how far the user has climbed, so a reloaded scene can resume at that step.
    /// </summary>
    public static void RememberStep(int stepIndex) { PendingStepIndex = Mathf.Max(0, stepIndex); }

    public static void End()
    {
        PendingScenarioId = null;
        PendingStepIndex = 0;
    }

    public static bool IsComplete(string scenarioId)
    {
        // Completion is stored per id, so renaming a scenarioId orphans its old flag and shows it
        // as not done.
        return !string.IsNullOrEmpty(scenarioId) && PlayerPrefs.GetInt(PrefDonePrefix + scenarioId, 0) == 1;
    }

    public static void MarkComplete(string scenarioId)
    {
        if (string.IsNullOrEmpty(scenarioId)) return;
        PlayerPrefs.SetInt(PrefDonePrefix + scenarioId, 1);
        PlayerPrefs.Save();
    }

    public static void ClearProgress()
    {
        var cat = Catalog; if (cat == null) return;
        // Only ids in the current catalog are cleared; flags for ids no longer listed stay in
        // PlayerPrefs.
        foreach (var def in cat.scenarios)
            if (def != null) PlayerPrefs.DeleteKey(PrefDonePrefix + def.scenarioId);
        PlayerPrefs.Save();
    }

    public static bool FirstRunPromptPending
    {
        // A missing key reads as 0, so a fresh install or ResetFirstRunPrompt makes the prompt
        // pending again.
        get { return PlayerPrefs.GetInt(PrefFirstRunPrompt, 0) == 0; }
    }

    public static void MarkFirstRunPromptShown()
    {
        PlayerPrefs.SetInt(PrefFirstRunPrompt, 1);
        PlayerPrefs.Save();
    }

    public static void ResetFirstRunPrompt()
    {
        PlayerPrefs.DeleteKey(PrefFirstRunPrompt);
        PlayerPrefs.Save();
    }
}
