using UnityEngine;

/// <summary>
/// Optional authored annotation for damage effects. Put one anywhere under a
/// part's visual root to override what the auto-classifier decides, or to mark
/// stable anchors that must not depend on mesh shape.
///
/// Everything is optional. A part with no hints still gets seam-hugging cuts,
/// mesh-surface particles and a derived outlet — the hints exist for the cases
/// auto-detection gets wrong.
/// </summary>
[DisallowMultipleComponent]
public class DamageSurfaceHint : MonoBehaviour
{
    /// <summary>
    /// Only Seam, Drip, Outlet, Hotspot and Exclude are read by DamageSurfaceSampler. For Seam and
    /// Drip, hints later in hierarchy order overwrite the regions set by earlier ones where their
    /// radii overlap.
    /// </summary>
    public enum Kind
    {
        /// <summary>A known joint. Samples inside radius_m of this transform
        /// are forced to the seam region of neighbourKey.</summary>
        Seam,
        /// <summary>A gravity-facing surface. Samples inside radius_m of this
        /// transform are forced to the bottom region.</summary>
        Drip,
        /// <summary>Exact emitter origin and direction for exhaust smoke.
        /// Without this a child named "ExhaustSmoke*" is used.</summary>
        Outlet,
        /// <summary>Where breather vapour leaves the valley cover.</summary>
        Breather,
        /// <summary>Explicit flame anchor, overriding the built-in placement rules.</summary>
        Hotspot,
        /// <summary>Keeps this subtree out of the sample cloud entirely
        /// (gauges, bolts, cables).</summary>
        Exclude,
    }

    [Tooltip("What this transform means to the damage system.")]
    public Kind kind = Kind.Hotspot;

    /// <summary>
    /// Hotspot hints whose GameObject name does not start with "FX_" also use this as their anchor
    /// key. Only the lower-case keys block, head, intake, exhaust and gearbox map to a seam; any
    /// other key maps to Side.
    /// </summary>
    [Tooltip("For Seam: which neighbouring part this joint belongs to " +
             "(block, head, intake, exhaust, gearbox). Ignored for other kinds.")]
    public string neighbourKey = "block";

    /// <summary>
    /// The sampler raises anything below 0.005 to 0.005, so 0 still catches points within 5mm.
    /// </summary>
    [Tooltip("Radius of influence in metres. 0 = a point.")]
    [Range(0f, 0.5f)]
    public float radius_m = 0.03f;
}
