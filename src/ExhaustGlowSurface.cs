using UnityEngine;

/// <summary>
/// Marks a MeshRenderer whose material(s) should glow under exhaust heat — see
/// ExhaustGlowController. Nothing glows unless explicitly marked. Per surface:
/// <c>glowSlots</c> entries for material slots painted with a glow-weight mask
/// (preferred: gaskets and clamps keep their mask's black areas, instead of
/// being slotted out or flooded), or the mask-less fallback <c>slots</c> for
/// parts that are entirely hot metal. Skip entirely: wires, sensors, fixings,
/// rubber, and anything that should not recolour.
/// </summary>
public class ExhaustGlowSurface : MonoBehaviour
{
    /// <summary>
    /// Serializable so instances can be edited inline in the Inspector array.
    /// </summary>
    [System.Serializable]
    public class GlowMaskSlot
    {
        [Tooltip("Material slot index on this renderer.")]
        public int materialIndex;

        [Tooltip("Greyscale glow mask sharing the base map's UV layout. " +
                 "Black = cold (never glows), white = full glow. " +
                 "Leave empty to glow the entire slot uniformly.")]
        public Texture2D glowMask;

        [Tooltip("Per-slot multiplier on the glow. Thin-walled headers run hotter than a cast manifold; a heat shield barely glows at all.")]
        [Range(0f, 2f)]
        public float intensity = 1f;
    }

    [Tooltip("Material slots that glow, each with its own optional mask. " +
             "This is the preferred setup — it is the only way to stop brackets and " +
             "rubber mounts glowing along with the pipe. When this list is non-empty " +
             "it replaces 'slots' entirely.")]
    public GlowMaskSlot[] glowSlots = new GlowMaskSlot[0];

    [Tooltip("LEGACY, mask-less fallback: material slot indices that glow uniformly. " +
             "Only used when 'glowSlots' is empty. Leave both empty to glow every " +
             "slot on this renderer.")]
    public int[] slots = new int[0];
}
