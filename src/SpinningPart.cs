using UnityEngine;

public class SpinningPart : MonoBehaviour
{
    [Header("Blur")]
    public GameObject realMeshRoot;
    public GameObject blurMeshRoot;
    Renderer[] _blurRenderers;
    int[]      _blurColorIds;
    Color[]    _blurBaseColors;
    MaterialPropertyBlock _mpb;
    bool  _blurCached;
    bool _diagnosed;
    static readonly int ColorBaseId = Shader.PropertyToID("_BaseColor");
    static readonly int ColorLegacyId = Shader.PropertyToID("_Color");

    [Tooltip("Ratio relative to crankshaft. 1.0=crank speed, 0.5=cam speed.")]
    public float spinRatio = 1f;
    [Tooltip("Local axis to spin around. Vector3.right = longitudinal crankshaft axis.")]
    public Vector3 spinAxis = Vector3.right;
    [Tooltip("RPM at which the blur disc starts to fade in.")]
    public float blurThresholdRPM = 600f;
    [Tooltip("RPM range over which the real mesh and blur disc crossfade. The disc is fully opaque (and the real mesh is hidden) at blurThresholdRPM + this value.")]
    public float blurFadeRangeRPM = 400f;

    /// <summary>
    /// Called each frame by SpinningPartDriver; rpm is the driving shaft's speed, before spinRatio
    /// is applied.
    /// </summary>
    public void UpdateRotation(float rpm, float dt)
    {
          if (!_diagnosed)
          {
                  _diagnosed = true;
                  Debug.Log($"[SpinningPart '{name}'] realMeshRoot={(realMeshRoot == null ? "NULL" : realMeshRoot.name)} | blurMeshRoot={(blurMeshRoot == null ? "NULL" : blurMeshRoot.name)} | rpm={rpm:F0} | fadeIn={blurThresholdRPM}..{blurThresholdRPM+blurFadeRangeRPM}");
          }
        if (realMeshRoot == null)
        {
            Debug.LogWarning($"[SpinningPart '{name}'] realMeshRoot is not assigned — assign it in the prefab.");
            return;
        }

        EnsureBlurCache();

          // Progressive blur overlap: instead of a single hard switch at a single RPM, the real
          // (sharp) mesh and the blur disc crossfade over blurFadeRangeRPM. Below the fade-in
          // threshold only the real mesh shows; as RPM rises past blurThresholdRPM the disc fades in;
          // by blurThresholdRPM + blurFadeRangeRPM only the disc shows and the real mesh is hidden.
          // Result: a smoother transition with no rapid flickering at a single threshold.
          float blurWeight = 0f;
          if (blurMeshRoot != null)
          {
                  // The range is floored at 1 RPM so a zero or negative fade range cannot divide
                  // by zero.
                  float fadeEnd = blurThresholdRPM + Mathf.Max(1f, blurFadeRangeRPM);
                  // With the defaults, 800 RPM gives (800 - 600) / 400 = 0.5, so both meshes show
                  // with the disc at half alpha.
                  blurWeight = Mathf.Clamp01((rpm - blurThresholdRPM) / (fadeEnd - blurThresholdRPM));
          }
          // Without a blur root the weight stays 0, so the real mesh always shows and keeps
          // spinning.
          bool showReal = blurWeight < 1f;
          bool showBlur = blurMeshRoot != null && blurWeight > 0f;

          if (realMeshRoot.activeSelf != showReal)
                  realMeshRoot.SetActive(showReal);

          if (blurMeshRoot != null && blurMeshRoot.activeSelf != showBlur)
                  blurMeshRoot.SetActive(showBlur);

          if (showBlur)
                  ApplyBlurAlpha(blurWeight);

          // The real mesh is rotated only while visible; once hidden behind a full disc its angle
          // freezes.
          if (showReal && rpm > 0f)
          {
                  // For example 3000 RPM at spinRatio 0.5 is 25 rev/s, which is 9000 degrees per
                  // second.
                  float degPerSec = (rpm / 60f) * 360f * spinRatio;
                  realMeshRoot.transform.Rotate(spinAxis, degPerSec * dt, Space.Self);
          }
    }

    void EnsureBlurCache()
    {
        // The cache is filled once; blur renderers added or materials changed after the first
        // update are not picked up.
        if (_blurCached) return;
        _blurCached = true;
        if (blurMeshRoot == null) return;

        _blurRenderers = blurMeshRoot.GetComponentsInChildren<Renderer>(true);
        int count = _blurRenderers.Length;
        _blurColorIds   = new int[count];
        _blurBaseColors = new Color[count];
        _mpb = new MaterialPropertyBlock();

        for (int i = 0; i < count; i++)
        {
            var mat = _blurRenderers[i] != null ? _blurRenderers[i].sharedMaterial : null;
            // _Color is used only when the material lacks _BaseColor; otherwise _BaseColor is
            // written, and white is the base if neither exists.
            if (mat != null && mat.HasProperty(ColorLegacyId) && !mat.HasProperty(ColorBaseId))
            {
                  _blurColorIds[i]   = ColorLegacyId;
                _blurBaseColors[i] = mat.GetColor(ColorLegacyId);
            }
            else
            {
                  _blurColorIds[i]   = ColorBaseId;
                  _blurBaseColors[i] = mat != null && mat.HasProperty(ColorBaseId)
                      ? mat.GetColor(ColorBaseId)
                      : Color.white;
            }
        }
    }

    // Scales each blur renderer's base colour alpha by the blur weight via a MaterialPropertyBlock,
    // so no material assets are swapped or duplicated.
    void ApplyBlurAlpha(float weight)
    {
          if (_blurRenderers == null) return;
          for (int i = 0; i < _blurRenderers.Length; i++)
          {
                  var r = _blurRenderers[i];
                  if (r == null) continue;
                  // Reading the block first keeps any other properties already set on the
                  // renderer.
                  r.GetPropertyBlock(_mpb);
                  Color c = _blurBaseColors[i];
                  // Only alpha is scaled from the cached base colour, so repeated calls never
                  // compound the fade.
                  c.a *= weight;
                  _mpb.SetColor(_blurColorIds[i], c);
                  r.SetPropertyBlock(_mpb);
          }
    }
}
