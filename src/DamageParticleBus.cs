using UnityEngine;

/// <summary>
/// The damage visuals' shared particle pool: one world-space ParticleSystem per
/// <see cref="Bus"/>, fed one particle at a time through ParticleSystem.Emit.
/// Streams (smoke, steam, drips, sparks) stop when the per-frame budget runs
/// out; failure bursts always go out and use up what is left of it.
///
/// Every single-particle emit takes (size, life): size is the start size in
/// metres, life the start lifetime in seconds.
/// </summary>
public sealed class DamageParticleBus : MonoBehaviour
{
    /// <summary>The particle systems of the bus, one per kind of particle.</summary>
    public enum Bus
    {
        Smoke,
        SmokeDamage,
        Steam,
        Spark,
        Chip,
        Drip
    }

    // Particles the streams may start in one frame, over all buses.
    const int FrameBudget = 240;
    const int BusCount = 6;

    static readonly string[] BusNames = { "Smoke", "SmokeDamage", "Steam", "Spark", "Chip", "Drip" };
    static readonly int[] MaxParticles = { 2000, 1500, 1000, 600, 200, 300 };
    static readonly float[] Gravity = { 0f, 0f, 0f, 0.6f, 1f, 1f };

    readonly ParticleSystem[] _systems = new ParticleSystem[BusCount];
    int _budget = FrameBudget;

    /// <summary>How many more stream particles may start this frame; refilled every frame.</summary>
    public int FrameBudgetRemaining => _budget;

    /// <summary>
    /// Builds the bus under <paramref name="parent"/>. A null material falls back to
    /// <paramref name="donor"/> and then to a material made at runtime.
    /// </summary>
    public static DamageParticleBus Create(Transform parent, Material smoke, Material steam,
                                           Material spark, Material drip, Material donor)
    {
        var go = new GameObject("DamageParticleBus");
        go.transform.SetParent(parent, false);
        var bus = go.AddComponent<DamageParticleBus>();

        Material fallback = donor != null ? donor : RuntimeMaterial();
        Material smokeMat = smoke != null ? smoke : fallback;
        Material steamMat = steam != null ? steam : smokeMat;
        Material sparkMat = spark != null ? spark : fallback;
        Material dripMat = drip != null ? drip : fallback;
        Material[] materials = { smokeMat, smokeMat, steamMat, sparkMat, sparkMat, dripMat };

        for (int i = 0; i < BusCount; i++)
            bus._systems[i] = MakeSystem(go.transform, i, materials[i]);
        return bus;
    }

    static Material RuntimeMaterial()
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        return shader != null ? new Material(shader) : null;
    }

    static ParticleSystem MakeSystem(Transform parent, int index, Material material)
    {
        var go = new GameObject(BusNames[index]);
        go.transform.SetParent(parent, false);
        var ps = go.AddComponent<ParticleSystem>();

        var main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = MaxParticles[index];
        main.gravityModifier = Gravity[index];

        // Nothing is emitted on its own: every particle comes from an Emit call.
        var emission = ps.emission;
        emission.enabled = false;

        if (material != null) go.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;

        ps.Play();
        return ps;
    }

    void LateUpdate()
    {
        // Update and coroutines have emitted for this frame: refill for the next one.
        _budget = FrameBudget;
    }

    /// <summary>
    /// Emits <paramref name="count"/> particles at <paramref name="pos"/>, thrown along
    /// <paramref name="dir"/> within a cone of <paramref name="spread"/> (0 = straight,
    /// 1 = about 45° off the axis), with speed, size and life picked within their ranges.
    /// </summary>
    public void EmitBurst(Bus bus, int count, Vector3 pos, Vector3 dir, float speedMin, float speedMax,
                          Color color, float sizeMin, float sizeMax, float lifeMin, float lifeMax, float spread)
    {
        Vector3 axis = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.up;
        for (int i = 0; i < count; i++)
        {
            Vector3 d = (axis + Random.insideUnitSphere * spread).normalized;
            if (d.sqrMagnitude < 1e-8f) d = axis;
            Emit(bus, pos, d * Random.Range(speedMin, speedMax), color,
                 Random.Range(sizeMin, sizeMax), Random.Range(lifeMin, lifeMax));
        }
        _budget = Mathf.Max(0, _budget - count);
    }

    /// <summary>One tailpipe smoke particle.</summary>
    public void EmitSmoke(Vector3 pos, Vector3 vel, Color c, float size, float life)
    {
        EmitStream(Bus.Smoke, pos, vel, c, size, life);
    }

    /// <summary>One smoke particle from a damaged surface.</summary>
    public void EmitDamageSmoke(Vector3 pos, Vector3 vel, Color c, float size, float life)
    {
        EmitStream(Bus.SmokeDamage, pos, vel, c, size, life);
    }

    /// <summary>One steam particle.</summary>
    public void EmitSteam(Vector3 pos, Vector3 vel, Color c, float size, float life)
    {
        EmitStream(Bus.Steam, pos, vel, c, size, life);
    }

    /// <summary>One drop of fluid, released at rest and falling under gravity.</summary>
    public void EmitDrip(Vector3 pos, Color c, float size, float life)
    {
        EmitStream(Bus.Drip, pos, Vector3.zero, c, size, life);
    }

    /// <summary>One spark.</summary>
    public void EmitSpark(Vector3 pos, Vector3 vel, float size, float life)
    {
        EmitStream(Bus.Spark, pos, vel, new Color(1f, 0.75f, 0.35f, 1f), size, life);
    }

    /// <summary>Removes every live particle from every bus.</summary>
    public void Clear()
    {
        for (int i = 0; i < _systems.Length; i++)
            _systems[i].Clear();
    }

    void EmitStream(Bus bus, Vector3 pos, Vector3 vel, Color c, float size, float life)
    {
        if (_budget <= 0) return;
        _budget--;
        Emit(bus, pos, vel, c, size, life);
    }

    void Emit(Bus bus, Vector3 pos, Vector3 vel, Color c, float size, float life)
    {
        var p = new ParticleSystem.EmitParams
        {
            position = pos,
            velocity = vel,
            startColor = c,
            startSize = Mathf.Max(0f, size),
            startLifetime = Mathf.Max(0.01f, life),
        };
        _systems[(int)bus].Emit(p, 1);
    }
}
