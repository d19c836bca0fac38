using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One serialized state change applied when a step starts.
/// </summary>
[Serializable]
public class ScenarioStateOp
{
    public StateOpKind kind;

    /// <summary>
    /// Its meaning depends on kind; kinds that only use value ignore it.
    /// </summary>
    [Tooltip("Component key or thermal node name, depending on kind.")]
    public string key;

    public float value;

    public ScenarioStateOp() { }
}

/// <summary>
/// A point where a failure can end the run.
/// </summary>
[Serializable]
public class ScenarioFailure
{
    public FailureKind kind;

    /// <summary>Damage component key for ComponentFailed.</summary>
    [Tooltip("Damage component key for ComponentFailed (block, head, crankshaft, pistons, intake, exhaust, radiator, gearbox, clutch, starter).")]
    public string key;

    /// <summary>Shown in place of the body when this fires. Blank uses the generic line.</summary>
    [TextArea(2, 3)]
    [Tooltip("Shown in place of the body when this fires. Leave blank for the generic line.")]
    public string message;

    /// <summary>Seconds for TimeExceeded.</summary>
    [Tooltip("Seconds for TimeExceeded.")]
    public float seconds = 120f;

    public ScenarioFailure() { }
}

/// <summary>
/// One teaching step: text, spotlight anchors, goals and failure.
/// </summary>
[Serializable]
public class ScenarioStep
{
    [Tooltip("Short heading, e.g. \"TURN THE KEY\".")]
    public string title;

    /// <summary>The why. One or two sentences — this is the whole teaching payload.</summary>
    [TextArea(2, 4)]
    [Tooltip("The why. One or two sentences — this is the whole teaching payload.")]
    public string body;

    /// <summary>Revealed after <see cref="hintDelay"/> seconds of no progress. Optional.</summary>
    [TextArea(2, 3)]
    [Tooltip("Shown after hintDelay seconds of no progress. Optional.")]
    public string hint;

    /// <summary>
    /// Semantic anchor keys from ScenarioAnchors — these get the spotlight hole and ring. An empty
    /// array means the step is content-only and the card centres in the viewport.
    /// </summary>
    [Tooltip("Semantic anchor keys from ScenarioAnchors — these get the spotlight hole and ring. Empty = no spotlight, card centres in the viewport.")]
    public string[] anchorKeys;

    public ArrowSide arrowSide;

    /// <summary>
    /// A step counts as manual when no non-null goal has a kind other than Manual, so null entries
    /// are ignored.
    /// </summary>
    public bool IsManual
    {
        get
        {
            if (goals == null || goals.Count == 0) return true;
            for (int i = 0; i < goals.Count; i++)
                if (goals[i] != null && goals[i].kind != GoalKind.Manual) return false;
            return true;
        }
    }

    /// <summary>
    /// Seconds of no progress before the hint appears; this only matters when hint is set.
    /// </summary>
    public float hintDelay = 25f;

    /// <summary>
    /// ALL goals must be satisfied simultaneously. An empty list behaves as Manual.
    /// </summary>
    [Tooltip("ALL goals must be satisfied simultaneously. Empty list behaves as Manual.")]
    public List<ScenarioGoal> goals = new List<ScenarioGoal>();

    public ScenarioFailure failure = new ScenarioFailure();

    /// <summary>Advance on its own shortly after the goal latches, instead of waiting for a NEXT click.</summary>
    [Tooltip("Advance on its own shortly after the goal latches, instead of waiting for a NEXT click.")]
    public bool autoAdvance = true;

    /// <summary>RESET falls back to the nearest checkpoint at or before this step.</summary>
    [Tooltip("RESET rewinds to the nearest checkpoint at or before the current step.")]
    public bool isCheckpoint;

    public ScenarioStep() { }
}
