using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives per-material damage channels (soot / oil / scorch / coolant /
/// heat) and hotspots across the engine's meshes. Materials stay one-per-
/// MeshRenderer: only renderers already using the lit world material get
/// an instance of the *source* material swapped to DamageLit — donor
/// materials (exhaust, generator, flywheel, inner casing, control box)
/// are left untouched so Clean Live Reset / runtime wear restores are
/// unaffected and no material splitting is needed.
/// </summary>
public class DamageSurfaceController : MonoBehaviour
{
    public enum HotspotType
    {
        Scorch = 0,
        Oil = 1,
        Coolant = 2,
        Heat = 3
    }

    public const string DamageShaderName = "EngineSim/DamageLit";
    private const string LitShaderName = "Universal Render Pipeline/Lit";

    private const int MaxHotspots = 8;

    // Global channel properties
    private static readonly int SootId = Shader.PropertyToID("_DmgSoot");
    private static readonly int OilId = Shader.PropertyToID("_DmgOil");
    private static readonly int ScorchId = Shader.PropertyToID("_DmgScorch");
    private static readonly int CoolantId = Shader.PropertyToID("_DmgCoolant");
    private static readonly int HeatId = Shader.PropertyToID("_DmgHeat");
    private static readonly int NoiseTexId = Shader.PropertyToID("_DmgNoiseTex");
    private static readonly int HotspotCountId = Shader.PropertyToID("_DmgHotspotCount");
    private static readonly int HotspotPosId = Shader.PropertyToID("_DmgHotspotPos");
    private static readonly int HotspotParamsId = Shader.PropertyToID("_DmgHotspotParams");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");

    private struct Hotspot
    {
        public Vector3 worldPos;
        public float radius;
        public float type;
        public float intensity;
        public float spawnTime;
    }

    /// <summary>
    /// One assigned (renderer, slot). Each component claims its OWN slots —
    /// a part shared with the host airbox is found once under its own
    /// controller, so hotspots never appear on both components.
    /// </summary>
    private struct Slot
    {
        public Renderer renderer;
        public int index;
        public Material instance;          // null if not lit-assigned
        public Color baseColor;            // fallback source
        public float smoothness;
    }

    private readonly List<Slot> _slots = new List<Slot>();
    private readonly List<Material> _instances = new List<Material>();
    private readonly List<Hotspot> _hotspots = new List<Hotspot>();
    private readonly Vector4[] _hsPos = new Vector4[MaxHotspots];
    private readonly Vector4[] _hsParams = new Vector4[MaxHotspots];

    private MaterialPropertyBlock _mpb;
    private bool _fallback;
    private string _key;

    private float _soot, _oil, _scorch, _coolant, _heat; // cache for fallback

    /// <summary>Whether no DamageLit shader was available (tint fallback in use).</summary>
    public bool UsingFallback { get { return _fallback; } }

    /// <summary>Number of assigned slots (lit or fallback). For diagnostics.</summary>
    public int SlotCount { get { return _slots.Count; } }

    /// <summary>
    /// Assigns lit material instances and registers fallback slots.
    /// Must be called once after mesh generation, before TriggerDamageCue.
    /// </summary>
    public void Initialize(string componentKey, Shader damageShader, Texture noise)
    {
        _key = componentKey;
        // A shader present but unsupported on this device is treated the same as a missing one.
        _fallback = damageShader == null || !damageShader.isSupported;
        if (_fallback)
        {
            _mpb = new MaterialPropertyBlock();
        }

        MeshRenderer[] rs = GetComponentsInChildren<MeshRenderer>(true);
        for (int r = 0; r < rs.Length; r++)
        {
            MeshRenderer rend = rs[r];
            if (rend == null) continue;
            // Exhaust plume planes are transient VFX, not engine surfaces
            if (DamageSurfaceSampler.IsExhaustSmokeName(rend.name)) continue;
            if (rend.name == "DamageSmoke") continue;

            // Donor materials (generator, exhaust, host airbox, control box)
            // must stay untouched. Anything already on DamageLit is shared
            // with that donor and left alone too.
            Material[] shared = rend.sharedMaterials;
            bool interesting = false;
            for (int i = 0; i < shared.Length; i++)
            {
                if (IsLit(shared[i]) || WipDraft.IsDraft(shared[i]))
                {
                    interesting = true;
                    break;
                }
            }
            if (!interesting) continue;

            if (_fallback)
            {
                RegisterFallbackSlots(rend, shared);
                continue;
            }

            // Reading .materials creates per-renderer copies; every copy is added to _instances so
            // OnDestroy can free it.
            Material[] arr = rend.materials; // instantiates per-renderer copy
            for (int i = 0; i < arr.Length; i++)
            {
                Material m = arr[i];
                if (m == null) continue;

                if (WipDraft.IsDraft(m))
                {
                    // Texture backed placeholder: damage tints its albedo
                    // and dirt lands on the surface, but no sculpt/clang.
                    if (noise != null)
                    {
                        m.SetTexture(NoiseTexId, noise);
                    }
                    m.SetFloat(HotspotCountId, 0f);
                    _instances.Add(m);
                    _slots.Add(new Slot
                    {
                        renderer = rend,
                        index = i,
                        instance = m,
                        baseColor = Color.white,
                        smoothness = 0.5f
                    });
                    continue;
                }

                // Non-lit copies are not damage slots but are still tracked so they get destroyed.
                if (!IsLit(m))
                {
                    _instances.Add(m);
                    continue;
                }

                Material instance = new Material(damageShader);
                instance.CopyPropertiesFromMaterial(m);
                // Keywords are not copied by CopyPropertiesFromMaterial, so without this normal
                // maps and other variants would be lost.
                instance.shaderKeywords = m.shaderKeywords; // keeps _NORMALMAP etc.
                instance.renderQueue = m.renderQueue;
                if (noise != null)
                {
                    instance.SetTexture(NoiseTexId, noise);
                }
                instance.SetFloat(HotspotCountId, 0f);
                // The lit copy from .materials is replaced, so it is destroyed here instead of
                // leaking.
                Destroy(m);
                arr[i] = instance;
                _instances.Add(instance);
                _slots.Add(new Slot
                {
                    renderer = rend,
                    index = i,
                    instance = instance,
                    baseColor = instance.HasProperty(BaseColorId)
                        ? instance.GetColor(BaseColorId) : Color.white,
                    smoothness = instance.HasProperty(SmoothnessId)
                        ? instance.GetFloat(SmoothnessId) : 0.5f
                });
            }
            // The array is a copy; assigning it back is what puts the new instances on the
            // renderer.
            rend.materials = arr;
        }

        if (_fallback && _slots.Count > 0)
        {
            Debug.LogWarning("[DamageSurface] Shader 'EngineSim/DamageLit' missing or "
                             + "unsupported — falling back to a tint-only overlay on '"
                             + name + "' (" + _key + "). Surface damage will read as "
                             + "darkening rather than soot and oil.");
        }
    }

    /// <summary>
    /// Re-collects the material instances currently bound to this
    /// controller's renderers, repoints each slot at the instance now in
    /// its renderer, then applies the current channel values and resends
    /// hotspots to the fresh materials.
    /// </summary>
    public void RefreshInstances()
    {
        if (_fallback || _slots.Count == 0) return;

        Renderer lastRenderer = null;
        Material[] lastArr = null;
        for (int s = 0; s < _slots.Count; s++)
        {
            Slot slot = _slots[s];
            if (slot.renderer == null) continue;

            if (slot.renderer != lastRenderer)
            {
                lastRenderer = slot.renderer;
                // Slots for one renderer are added next to each other, so its material array is
                // read once per run of slots.
                lastArr = lastRenderer.materials;

                // Register what this renderer now carries.
                for (int i = 0; i < lastArr.Length; i++)
                {
                    if (lastArr[i] != null && !_instances.Contains(lastArr[i]))
                    {
                        _instances.Add(lastArr[i]);
                    }
                }
            }

            // Slots keep their index; a renderer now holding fewer materials keeps the old
            // instance reference.
            if (lastArr != null && slot.index < lastArr.Length
                && lastArr[slot.index] != slot.instance)
            {
                slot.instance = lastArr[slot.index];
                _slots[s] = slot;
            }
        }

        // Apply current channel state + hotspots to the new instances.
        SetChannels(_soot, _oil, _scorch, _coolant, _heat);
        UploadHotspots();
    }

    private static bool IsLit(Material m)
    {
        return m != null && m.shader != null && m.shader.name == LitShaderName;
    }

    /// <summary>
    /// Fallback: register renderer slots instead of instances (no per-
    /// material data in the cloned shader to write into).
    /// </summary>
    private void RegisterFallbackSlots(Renderer r, Material[] shared)
    {
        for (int i = 0; i < shared.Length; i++)
        {
            if (shared[i] == null) continue;
            _slots.Add(new Slot
            {
                renderer = r,
                index = i,
                instance = null,
                baseColor = shared[i].HasProperty(BaseColorId)
                    ? shared[i].GetColor(BaseColorId) : Color.white,
                smoothness = shared[i].HasProperty(SmoothnessId)
                    ? shared[i].GetFloat(SmoothnessId) : 0.5f
            });
        }
    }

    /// <summary>
    /// Set the five global channel values (clamped 0..1), keeping a cache so
    /// LOD proxies / fallback can be handled later.
    /// </summary>
    public void SetChannels(float soot, float oil, float scorch, float coolant, float heat)
    {
        _soot = Mathf.Clamp01(soot);
        _oil = Mathf.Clamp01(oil);
        _scorch = Mathf.Clamp01(scorch);
        _coolant = Mathf.Clamp01(coolant);
        _heat = Mathf.Clamp01(heat);

        if (_fallback)
        {
            ApplyFallback();
            return;
        }

        for (int i = 0; i < _slots.Count; i++)
        {
            Material m = _slots[i].instance;
            if (m == null) continue;
            m.SetFloat(SootId, _soot);
            m.SetFloat(OilId, _oil);
            m.SetFloat(ScorchId, _scorch);
            m.SetFloat(CoolantId, _coolant);
            m.SetFloat(HeatId, _heat);
        }
    }

    /// <summary>
    /// Fallback path only: read the cached channels and darken / gloss by
    /// them per property block.
    /// </summary>
    private void ApplyFallback()
    {
        // Soot, oil and scorch add up before the clamp, so heavy damage can take the color all the
        // way to black; coolant and heat have no effect here.
        float darken = 1f - Mathf.Clamp01(_soot * 0.7f + _oil * 0.45f + _scorch * 0.8f);
        float gloss = Mathf.Clamp01(_oil * 0.6f - _soot * 0.4f);

        for (int i = 0; i < _slots.Count; i++)
        {
            Slot slot = _slots[i];
            if (slot.renderer == null) continue;

            _mpb.Clear();
            // Reading the existing block first keeps any other per-renderer overrides on this
            // slot.
            slot.renderer.GetPropertyBlock(_mpb, slot.index);

            Color c = slot.baseColor * darken;
            // Alpha is kept so transparent materials do not change opacity as they darken.
            c.a = slot.baseColor.a;
            _mpb.SetColor(BaseColorId, c);
            _mpb.SetFloat(SmoothnessId, Mathf.Clamp01(slot.smoothness * (1f - _soot * 0.7f) + gloss * 0.5f));

            slot.renderer.SetPropertyBlock(_mpb, slot.index);
        }
    }

    /// <summary>
    /// Push a discrete damage spot (oil sheen, scorch mark, etc.) onto the
    /// shader. Keeps at most MaxHotspots, dropping the oldest.
    /// </summary>
    /// <param name="worldPos">World position of the spot.</param>
    /// <param name="radius_m">Spot radius in meters.</param>
    /// <param name="type">Spot kind (matches the shader's HotspotType enum).</param>
    /// <param name="intensity">0..1 strength when the spot was added.</param>
    public void AddHotspot(Vector3 worldPos, float radius_m, HotspotType type, float intensity)
    {
        Hotspot h = new Hotspot
        {
            worldPos = worldPos,
            radius = Mathf.Max(0.005f, radius_m),
            type = (int)type,
            intensity = Mathf.Clamp01(intensity),
            spawnTime = Time.time
        };

        // Oldest first by list order, so the ninth spot evicts the first one added.
        if (_hotspots.Count >= MaxHotspots)
        {
            _hotspots.RemoveAt(0);
        }
        _hotspots.Add(h);
        UploadHotspots();
    }

    private void UploadHotspots()
    {
        // Positions are sent in each renderer's LOCAL space so the spots
        // stay on their parts when those move.
        if (_fallback) return;
        for (int i = 0; i < _slots.Count; i++)
        {
            Slot slot = _slots[i];
            if (slot.instance == null || slot.renderer == null) continue;
            Transform t = slot.renderer.transform;
            for (int h = 0; h < MaxHotspots; h++)
            {
                if (h < _hotspots.Count)
                {
                    Vector3 local = t.InverseTransformPoint(_hotspots[h].worldPos);
                    // Radius goes in w and type/intensity/spawn time in the params vector; unused
                    // entries are zeroed so stale spots never draw.
                    _hsPos[h] = new Vector4(local.x, local.y, local.z, _hotspots[h].radius);
                    _hsParams[h] = new Vector4(_hotspots[h].type,
                        _hotspots[h].intensity, _hotspots[h].spawnTime, 0f);
                }
                else
                {
                    _hsPos[h] = Vector4.zero;
                    _hsParams[h] = Vector4.zero;
                }
            }
            slot.instance.SetVectorArray(HotspotPosId, _hsPos);
            slot.instance.SetVectorArray(HotspotParamsId, _hsParams);
            slot.instance.SetFloat(HotspotCountId, _hotspots.Count);
        }
    }

    /// <summary>
    /// Reset every channel to zero and clear restored material state — used
    /// by "Clean" so prior failures don't bleed through. Also clears every
    /// hotspot.
    /// </summary>
    public void ResetPristine()
    {
        _hotspots.Clear();
        _soot = _oil = _scorch = _coolant = _heat = 0f;

        if (_fallback)
        {
            // Clear the fallback property blocks so base colors restore.
            for (int i = 0; i < _slots.Count; i++)
            {
                Slot slot = _slots[i];
                if (slot.renderer == null) continue;
                _mpb.Clear();
                // An empty block removes the overrides, so the shared material colors show again.
                slot.renderer.SetPropertyBlock(_mpb, slot.index);
            }
            return;
        }

        // Routed through SetChannels so every live instance gets the zeroed values and an empty
        // hotspot list.
        SetChannels(0f, 0f, 0f, 0f, 0f);
        UploadHotspots();
    }

    private void OnDestroy()
    {
        for (int i = 0; i < _instances.Count; i++)
        {
            if (_instances[i] != null)
            {
                Destroy(_instances[i]);
            }
        }
        _instances.Clear();
        _slots.Clear();
    }
}
