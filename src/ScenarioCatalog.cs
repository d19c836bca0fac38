using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ordered scenario list. Lives in Resources/ScenarioCatalog so the game can load it
/// with Resources.Load on any build.
///
/// The ORDER of the list is the order of play. Append new scenarios to the end rather
/// than reordering them.
/// </summary>
[CreateAssetMenu(fileName = "ScenarioCatalog", menuName = "Engine Simulation/Scenario Catalog", order = 401)]
public class ScenarioCatalog : ScriptableObject
{
    /// <summary>
    /// Entries may be null; Find and IndexOf skip them, but Get can return null for a valid index.
    /// </summary>
    public List<ScenarioDefinition> scenarios = new List<ScenarioDefinition>();

    /// <summary>
    /// Path is relative to a Resources folder and has no extension, as Resources.Load expects.
    /// </summary>
    public const string ResourcePath = "ScenarioCatalog";

    public int Count => scenarios != null ? scenarios.Count : 0;

    public ScenarioDefinition Get(int index)
    {
        if (scenarios == null || index < 0 || index >= scenarios.Count) return null;
        return scenarios[index];
    }

    public ScenarioDefinition Find(string scenarioId)
    {
        if (scenarios == null || string.IsNullOrEmpty(scenarioId)) return null;
        for (int i = 0; i < scenarios.Count; i++)
            if (scenarios[i] != null && scenarios[i].scenarioId == scenarioId)
                return scenarios[i];
        return null;
    }

    public int IndexOf(string scenarioId)
    {
        if (scenarios == null || string.IsNullOrEmpty(scenarioId)) return -1;
        for (int i = 0; i < scenarios.Count; i++)
            if (scenarios[i] != null && scenarios[i].scenarioId == scenarioId)
                return i;
        // Returns -1 for a null or empty id as well as for an unknown one.
        return -1;
    }
}
