using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base of every engine part ScriptableObject (base, crank, pistons, rods, head, cam, intake,
/// exhaust, injector, forced induction, flywheel, clutch, gearbox, mounts, battery).
/// Holds the identity shown in menus and saves, the damage stress factor and the list of engine
/// bases the part fits.
/// </summary>
public abstract class EngineComponent : ScriptableObject
{
    [Header("Identity")]
    [Tooltip("Display name; also the fallback key when a saved build is matched to a part")]
    public string componentName = "";

    [Tooltip("Short description shown to the player")]
    [TextArea]
    public string description = "";

    [Tooltip("Maker of the part")]
    public string manufacturer = "";

    /// <summary>
    /// Stable id written into saved builds. Empty until assigned; a saved ref with an empty id is
    /// matched by componentName instead.
    /// </summary>
    [Tooltip("Stable id used by saved builds (leave empty to match by name)")]
    [SerializeField] private string componentId = "";

    /// <summary>
    /// Scales the fatigue and stress this part takes (1 = stock). Above 1.3 the part counts as
    /// fragile in the failure rules.
    /// </summary>
    [Header("Damage")]
    [Tooltip("Wear/stress multiplier (1 = stock, > 1.3 = fragile)")]
    [Range(0.5f, 2f)]
    public float stressMultiplier = 1f;

    /// <summary>
    /// Engine bases this part fits. An empty (or missing) list means the part fits every base.
    /// </summary>
    [Header("Compatibility")]
    [Tooltip("Engine bases this part fits. Empty = fits every base.")]
    public List<EngineBase> compatibleBases = new List<EngineBase>();

    /// <summary>Stable id of this part in saved builds (empty when none was assigned).</summary>
    public string ComponentId => componentId;

    /// <summary>Gives the part an id when it has none; an id already set is kept.</summary>
    public void EnsureComponentId(string fallbackId)
    {
        if (string.IsNullOrEmpty(componentId))
        {
            componentId = fallbackId;
        }
    }

    /// <summary>
    /// True when the part fits the given engine base: always for an empty list, otherwise only
    /// when the base is in the list.
    /// </summary>
    public bool IsCompatibleWith(EngineBase engineBase)
    {
        if (compatibleBases == null || compatibleBases.Count == 0)
        {
            return true;
        }
        if (engineBase == null)
        {
            return false;
        }
        for (int i = 0; i < compatibleBases.Count; i++)
        {
            if (compatibleBases[i] == engineBase)
            {
                return true;
            }
        }
        return false;
    }
}
