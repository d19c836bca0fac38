using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One authored scenario: a starting engine, some presets, and an ordered step list.
///
/// Scenarios are plain ScriptableObjects. Add one from
/// Assets > Create > Engine Simulation > Scenario, and add it to the ScenarioCatalog.
///
/// The starting engine reuses the tune file format the game already has: build and
/// calibrate an engine, save it, and the scenario starts from that engine.
/// </summary>
[CreateAssetMenu(fileName = "Scenario", menuName = "Engine Simulation/Scenario", order = 400)]
public class ScenarioDefinition : ScriptableObject
{
    [Header("Identity")]
    [Tooltip("Stable id. Used for the completion flag in PlayerPrefs — changing it resets progress.")]
    public string scenarioId = "s0_untitled";
    [Tooltip("Shown in the picker and the scenario bar, e.g. \"FIRST START\".")]
    public string displayName = "UNTITLED";
    [Tooltip("One line for the picker card: what the player will learn.")]
    [TextArea(2, 3)]
    public string summary;

    [Header("Starting engine")]
    [Tooltip("A .tune.json saved from the game. Applied as a full build (hardware + calibration). Leave empty to use whatever the player's current build is.")]
    public TextAsset tuneFile;
    [Tooltip("Presets a tune file cannot carry. Applied in list order after the tune.")]
    public List<ScenarioStateOp> setup = new List<ScenarioStateOp>();
    [Tooltip("Drive ignition + starter automatically so the player lands straight on the problem. Leave off for scenarios where starting IS the lesson.")]
    public bool autoStartEngine;

    [Header("Steps")]
    public List<ScenarioStep> steps = new List<ScenarioStep>();

    public bool IsValid
    {
        // A scenario with no steps is invalid even when it has a tune file and setup ops.
        get { return steps != null && steps.Count > 0; }
    }
}
