using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Glows exhaust components bright orange when hot, dark when cool.
/// Attach to the exhaust instance that gets spawned by EngineVisualManager.
/// 
/// Physics: drives emission from ThermalManager.ExhaustTemp_C.
/// Different exhaust materials glow at different temperatures:
///   Cast Iron  → glows above ~350°C
///   Mild Steel → glows above ~400°C
///   Inconel    → glows above ~520°C
///
/// Uses material instances so shared prefab assets are not modified.
/// </summary>
public class ExhaustGlowController : MonoBehaviour
{
    // ── Instance data ─────────────────────────────────────────────────────────
    private readonly List<GlowSlot> _slots = new List<GlowSlot>();
    /// <summary>
    /// These are the per-renderer copies produced by reading Renderer.materials, including slots
    /// that never glow. OnDestroy frees them.
    /// </summary>
    private readonly List<Material> _instances = new List<Material>();

    private struct GlowSlot
    {
        public Renderer renderer;
        public int      matIndex;
        public float    intensity;
        // True when the slot has a glow mask.
        public bool     masked;
    }

    private ThermalManager        _thermal;
    private float                 _onsetTemp;   // °C where colour becomes visible
    private float                 _currentT;     // smoothed 0-1
    private MaterialPropertyBlock _mpb;
    private bool                  _warnedUnmasked;

    private static readonly int EmissionId     = Shader.PropertyToID("_EmissionColor");
    private static readonly int EmissiveId     = Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissionMapId  = Shader.PropertyToID("_EmissionMap");

    // ── Entry point — called by EngineVisualManager ───────────────────────────
    public void Initialize(ThermalManager thermal, ExhaustHeader.HeaderMaterial material)
    {
        _thermal  = thermal;
        _onsetTemp = OnsetTemp(material);
        _currentT  = 0f;
        _mpb = new MaterialPropertyBlock();

        // No surface marked = nothing glows, deliberately. A heat halo on every slot would recolour
        // gaskets, clamps, hangers and hose as the pipe heats, so only parts someone has checked for
        // whiteout carry ExhaustGlowSurface.
        //
        // Surfaces may sit on this root or on any child, so the whole hierarchy is searched.
        // EngineVisualManager initialises this controller right after spawning the exhaust.
        var surfaces = GetComponentsInChildren<ExhaustGlowSurface>(true);
        if (surfaces.Length == 0)
        {
            Debug.LogWarning("[ExhaustGlow] No ExhaustGlowSurface markers found on any " +
                             $"child of '{name}'. Open the exhaust prefab and add the " +
                             "ExhaustGlowSurface component to each child GameObject whose " +
                             "material(s) should glow (skip wires, sensors, rubber, etc.).");
            return;
        }

        foreach (var surface in surfaces)
        {
            var renderer = surface.GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                Debug.LogWarning($"[ExhaustGlow] ExhaustGlowSurface on '{surface.name}' has no " +
                                 "MeshRenderer — skipping.");
                continue;
            }

            // Reading .materials instantiates every material on this renderer. All writes below go
            // to those copies, never to shared assets.
            var originals = renderer.materials;
            foreach (var mat in originals)
                _instances.Add(mat);

            // Preferred: explicit glow-mask slots. Each optionally carries greyscale
            // weights over the slot's own UVs, so gaskets, clamps and rubber hangers
            // sharing the slot never glow: the whole reason ExhaustGlowSurface
            // exists, and the deliberate alternative to slotting out every such
            // material. A Renderer's material array is 0-based from the top
            // (sub-mesh order, not the Inspector's 1-based Element labels).
            bool masked = surface.glowSlots != null && surface.glowSlots.Length > 0;
            // Either source can set the loop count. With neither set, every material on the
            // renderer is used. The slots array must not be null, because its Length is read
            // without a check.
            int count = masked
                ? surface.glowSlots.Length
                : (surface.slots.Length != 0 ? surface.slots.Length : originals.Length);

            for (int i = 0; i < count; i++)
            {
                int matIndex;
                Texture2D mask = null;
                float intensity = 1f;
                bool hasMask;

                if (masked)
                {
                    var slot = surface.glowSlots[i];
                    // A null entry in glowSlots is skipped, while the other entries still apply.
                    if (slot == null) continue;
                    matIndex = slot.materialIndex;
                    mask = slot.glowMask;
                    intensity = slot.intensity;
                }
                else
                {
                    matIndex = surface.slots.Length != 0 ? surface.slots[i] : i;
                }

                // Out-of-range indices are skipped with a warning rather than throwing, so one bad
                // entry does not stop the remaining slots.
                if (matIndex < 0 || matIndex >= originals.Length)
                {
                    Debug.LogWarning($"[ExhaustGlow] Slot index {matIndex} out of range on '{surface.name}' " +
                                     $"(renderer has {originals.Length} material(s)) — skipping.");
                    continue;
                }

                if (originals[matIndex] == null)
                {
                    Debug.LogWarning($"[ExhaustGlow] Slot {matIndex} on '{surface.name}' has no material " +
                                     $"assigned in the prefab — skipping.");
                    continue;
                }

                // Make material emissive — use the slot material itself
                originals[matIndex].EnableKeyword("_EMISSION");
                originals[matIndex].SetColor(EmissionId, Color.black);
                originals[matIndex].SetColor(EmissiveId, Color.black);

                // A mask texture binds as _EmissionMap; a material that already
                // carries an emission map counts as masked too.
                hasMask = mask != null;
                // An assigned mask overwrites any emission map already on the instanced material.
                if (hasMask)
                    originals[matIndex].SetTexture(EmissionMapId, mask);
                else
                    hasMask = originals[matIndex].GetTexture(EmissionMapId) != null;

                // The warning is logged once per controller, not once per slot.
                if (!hasMask && !_warnedUnmasked)
                {
                    _warnedUnmasked = true;
                    Debug.LogWarning($"[ExhaustGlow] Slot {matIndex} on '{surface.name}' has no glow mask, so " +
                                     "the WHOLE slot glows — including any brackets, heat shields or " +
                                     "rubber hangers sharing it. Paint a greyscale mask against the base " +
                                     "map's UVs (black = never glows, white = full glow) and assign it to " +
                                     "ExhaustGlowSurface.glowSlots[].glowMask.");
                }

                _slots.Add(new GlowSlot
                {
                    renderer  = renderer,
                    matIndex  = matIndex,
                    intensity = intensity,
                    masked    = hasMask,
                });
            }

            // Renderer.materials hands back instanced copies already assigned to the
            // renderer, so nothing is written back; OnDestroy frees them.
        }

        int maskedSlots = 0;
        foreach (var slot in _slots)
            if (slot.masked) maskedSlots++;
        Debug.Log(
            $"[ExhaustGlow] Initialized — {_slots.Count} slot(s) across {surfaces.Length} " +
            $"surface(s), {maskedSlots} masked. Material: {material}, onset: {_onsetTemp}°C.");
    }

    // ── Update ────────────────────────────────────────────────────────────────
    private void Update()
    {
        if (_thermal == null || _slots.Count == 0) return;

        // Below onset: 0 (dark/cold). Onset→900°C ramps linearly to 1.
        float t = Mathf.InverseLerp(_onsetTemp, 900f, _thermal.ExhaustTemp_C);

        // Smooth: heats up fast, cools off slowly (realistic)
        float rate = t > _currentT ? 4f : 1.5f;
        // Each frame closes a share of the gap equal to deltaTime times the rate. At 60 fps,
        // heating covers about 6.7% of the gap per frame and cooling about 2.5%.
        _currentT  = Mathf.Lerp(_currentT, t, Time.deltaTime * rate);

        var glowCol = GlowColor(_currentT);

        foreach (var slot in _slots)
        {
            if (slot.renderer == null) continue;
            // Every per-slot intensity is a multiplier on the same curve.
            var scaled = glowCol * slot.intensity;
            // The block is cleared so no value carries over from the previous slot. Applying it
            // per material index overrides only that sub-material.
            _mpb.Clear();
            _mpb.SetColor(EmissionId, scaled);
            _mpb.SetColor(EmissiveId, scaled);
            slot.renderer.SetPropertyBlock(_mpb, slot.matIndex);
        }
    }

    private void OnDestroy()
    {
        foreach (var m in _instances)
            if (m != null) Destroy(m);
    }

    // Visible-glow onset per header material. Below this the part stays dark.
    private static float OnsetTemp(ExhaustHeader.HeaderMaterial m) => m switch
    {
        ExhaustHeader.HeaderMaterial.CastIron       => 350f,
        ExhaustHeader.HeaderMaterial.MildSteel      => 400f,
        ExhaustHeader.HeaderMaterial.StainlessSteel => 450f,
        ExhaustHeader.HeaderMaterial.Titanium       => 480f,
        ExhaustHeader.HeaderMaterial.Inconel        => 520f,
        _                                           => 400f
    };

    // Black → dark orange → bright orange → white-hot
    // t is 0-1 (InverseLerp against per-material onset, normalised to 900°C top)
    private static Color GlowColor(float t)
    {
        // Bands: 0 to 0.3 goes dark to red, 0.3 to 0.65 goes red to orange, and 0.65 to 1 goes
        // orange to white-hot. Example: t = 0.5 gives u = 0.2 / 0.35, about 0.57, between red and
        // orange.
        if (t <= 0f) return Color.black;
        t = Mathf.Clamp01(t);

        if (t < 0.3f)
        {
            float u = t / 0.3f;
            var dark = new Color(0.04f, 0.00f, 0.00f);
            var red  = new Color(0.28f, 0.012f, 0.00f);
            return Color.Lerp(dark, red, u);
        }
        if (t < 0.65f)
        {
            float u = (t - 0.3f) / 0.35f;
            var red    = new Color(0.28f, 0.012f, 0.00f);
            var orange = new Color(1.00f, 0.14f,  0.00f);
            return Color.Lerp(red, orange, u);
        }

        float u2 = (t - 0.65f) / 0.35f;
        var orange2   = new Color(1.00f, 0.14f, 0.00f);
        // Channels above 1 are intentional HDR values for the white-hot end.
        var whiteHot  = new Color(1.80f, 0.65f, 0.05f);
        return Color.Lerp(orange2, whiteHot, u2);
    }
}
