using System;
using UnityEngine;

/// <summary>
/// GOALS
///
/// A goal names a condition on the live sim (its GoalKind) plus the parameters that
/// condition needs, and how long it must hold.
/// </summary>
[Serializable]
public class ScenarioGoal
{
    /// <summary>
    /// The kind decides which of a, b, key and slot are read; the rest are ignored.
    /// </summary>
    public GoalKind kind;

    // Generic numeric parameters. Their meaning depends on the kind.
    // Keeping these two generic means one serialized shape serves every kind.

    [Tooltip("Primary number. Meaning depends on kind — see GoalKind docs.")]
    public float a;
    [Tooltip("Secondary number. Meaning depends on kind — see GoalKind docs.")]
    public float b;
    [Tooltip("How long the condition must hold continuously, in seconds. 0 = instantaneous.")]
    public float holdSeconds;

    // String and enum parameters, for kinds that reference UI pages or parts.

    [Tooltip("String parameter: page name, damage component key, or component display name.")]
    public string key;
    [Tooltip("Which hardware slot ComponentEquipped looks at.")]
    public ComponentSlot slot = ComponentSlot.CylinderHead;
}
