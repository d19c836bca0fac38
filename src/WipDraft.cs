using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Finds WIP Draft materials on an assembled visual and pushes the two
// environment parameters the shader needs:
//
//   _WipPartTone  — per-instance tone, set on the pooled material variant.
//   _WipAssemblyWorldToLocal / _WipAssemblyParams
//                 — GLOBAL, set once per frame.
//
// _WipAssemblyParams is a global on purpose. It deliberately is NOT a per-material
// property: a per-material property would live in each material's CBUFFER, and
// SRP Batcher only batches materials with *identical* CBUFFER layouts, so every
// material carrying its own copy would fall off the fast path and draw unbatched.
//
// The values are identical for every renderer in the scene, so globals deliver them
// to every EngineSim/WIP Draft draw with no per-renderer cost. Only _WipPartTone,
// which genuinely differs by a few components, stays per-material.
public static class WipDraft
{
    public const string ShaderName = "EngineSim/WIP Draft";

    static readonly int PartToneId        = Shader.PropertyToID("_WipPartTone");
    static readonly int AssemblyMatrixId  = Shader.PropertyToID("_WipAssemblyWorldToLocal");
    static readonly int AssemblyParamsId  = Shader.PropertyToID("_WipAssemblyParams");

    /// <summary>
    /// Keyed on source material and exact tone, so parts sharing both share one variant and stay
    /// batchable.
    /// </summary>
    static readonly Dictionary<(Material, float), Material> _variants
        = new Dictionary<(Material, float), Material>();

    static readonly List<Renderer> _scratchRenderers = new List<Renderer>();

    // ---- assembly extent ----------------------------------------------------------------------
    //
    // All values are in the ASSEMBLY TRANSFORM's own local space (its position and rotation,
    // at unit scale). The assembly rocks with the engine, and the scan band rocks with it.

    static Transform _assembly;
    static float     _minY;
    static float     _maxY;
    static bool      _hooked;

    public static bool IsDraft(Material m)
        => m != null && m.shader != null && m.shader.name == ShaderName;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        _variants.Clear();
        // _hooked is not reset here, so a later SetAssembly does not subscribe the render callback
        // again after the static reset.
        _assembly = null;
    }

    // Per-part tone by label prefix. Returns 0 for anything unrecognised.
    public static float ToneFor(string label)
    {
        if (string.IsNullOrEmpty(label))
            return 0f;

        // Prefix matches are ordinal per the current culture rules and case-sensitive; the first
        // match wins, so order matters for overlapping prefixes.
        if (label.StartsWith("Block"))        return  0.00f;   // WIP default
        if (label.StartsWith("Head"))         return  0.40f;   // WIP
        if (label.StartsWith("Intake"))       return  0.70f;   // strong WIP
        if (label.StartsWith("Exhaust"))      return -0.55f;   // WIP
        if (label.StartsWith("Gearbox"))      return -0.25f;   // WIP
        if (label.StartsWith("Mount"))        return -0.70f;   // robotic — placeholder hardware
        if (label.StartsWith("Stand"))        return -0.10f;
        if (label.StartsWith("CoolantPipe"))  return -0.85f;   // most robotic: drafted plumbing
        if (label.StartsWith("BoostPipe"))    return -0.40f;

        return 0f;
    }

    public static void ApplyToPart(GameObject instance, string label)
    {
        if (instance == null)
            return;

        float tone = ToneFor(label);

        // The list overload fills the shared scratch list; it is cleared afterwards so no renderer
        // references are kept alive.
        instance.GetComponentsInChildren<Renderer>(true, _scratchRenderers);
        for (int i = 0; i < _scratchRenderers.Count; i++)
        {
            var r = _scratchRenderers[i];
            if (r is MeshRenderer || r is SkinnedMeshRenderer)
            {
                var mats = r.sharedMaterials;
                bool    changed = false;
                for (int s = 0; s < mats.Length; s++)
                    if (IsDraft(mats[s]))
                    {
                        mats[s] = Variant(mats[s], tone);
                        changed = true;
                    }

                if (changed)
                    r.sharedMaterials = mats;
            }
        }
        _scratchRenderers.Clear();
    }

    static Material Variant(Material source, float tone)
    {
        // Tone 0 keeps the source material, so untoned parts add no new material instances.
        if (Mathf.Approximately(tone, 0f))
            return source;

        var key = (source, tone);
        // A destroyed cached variant is treated as missing and rebuilt under the same key.
        if (_variants.TryGetValue(key, out var v) && v != null)
            return v;

        v = new Material(source) { name = source.name + " [tone " + tone.ToString("+0.00;-0.00") + "]" };
        v.SetFloat(PartToneId, tone);
        _variants[key] = v;
        return v;
    }

    // ---- assembly -----------------------------------------------------------------------------

    public static void SetAssembly(Transform root)
    {
        _assembly = root;
        // The band is measured once per assembly; parts that move or are added later do not change
        // it.
        MeasureExtent();

        if (!_hooked)
        {
            RenderPipelineManager.beginContextRendering += OnBeginContextRendering;
            _hooked = true;
        }
    }

    // Rough, deliberately so: a band only needs to cover where the pistons live and a
    // little either side, not hug the rocker cover.
    static void MeasureExtent()
    {
        // Fallback band used when there is no assembly or no measurable renderer.
        _minY = -0.35f;
        _maxY =  0.45f;

        if (_assembly == null)
            return;

        var worldToLocal = AssemblyWorldToLocal();

        bool  haveAny = false;
        float lo = float.MaxValue;
        float hi = float.MinValue;

        // Inactive renderers are skipped, so hidden parts do not widen the band.
        _assembly.GetComponentsInChildren(false, _scratchRenderers);
        for (int i = 0; i < _scratchRenderers.Count; i++)
        {
            var r = _scratchRenderers[i];
            if (!(r is MeshRenderer || r is SkinnedMeshRenderer))
                continue;

            var b  = r.bounds;
            var c  = b.center;
            var e  = b.extents;

            // World AABB corners are taken into assembly space, so a rotated assembly gives a
            // wider band than its parts' true height.
            for (int corner = 0; corner < 8; corner++)
            {
                var world = new Vector3(
                    c.x + ((corner & 1) != 0 ? e.x : -e.x),
                    c.y + ((corner & 2) != 0 ? e.y : -e.y),
                    c.z + ((corner & 4) != 0 ? e.z : -e.z));

                float y = worldToLocal.MultiplyPoint3x4(world).y;
                if (y < lo) lo = y;
                if (y > hi) hi = y;
            }
            haveAny = true;
        }
        _scratchRenderers.Clear();

        // A band under 1 cm is treated as unmeasured and the fallback is kept.
        if (haveAny && hi - lo > 0.01f)
        {
            _minY = lo;
            _maxY = hi;
        }
    }

    // World-to-local for the assembly transform, ignoring its scale.
    static Matrix4x4 AssemblyWorldToLocal()
        => Matrix4x4.TRS(_assembly.position, _assembly.rotation, Vector3.one).inverse;

    static void OnBeginContextRendering(ScriptableRenderContext context, List<Camera> cameras)
    {
        if (_assembly == null)
        {
            // No assembly bound: harmless, because the shader's own guard falls back to
            // local space whenever the band has zero height.
            Shader.SetGlobalVector(AssemblyParamsId, Vector4.zero);
            return;
        }

        Shader.SetGlobalMatrix(AssemblyMatrixId, AssemblyWorldToLocal());
        // x = 1 marks the band as valid; y and z are the band limits in assembly space.
        Shader.SetGlobalVector(AssemblyParamsId, new Vector4(1f, _minY, _maxY, 0f));
    }
}
