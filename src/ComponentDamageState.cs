using UnityEngine;

/// <summary>
/// Runtime-состояние повреждений одного компонента на ComponentInstance.
/// Отделено от ComponentSO — SO остаётся пресетом, instance несёт факт и историю.
/// </summary>
public class ComponentDamageState
{
    /// <summary>
    /// The key is what cascade rules match on; the name is kept for display.
    /// </summary>
    public string componentKey   { get; private set; }
    public string componentName  { get; private set; }

    /// <summary>Кэш stressMultiplier из ComponentSO — чтобы не передавать SO в
    /// AddFatigue каждый такт физики. Задаётся один раз при создании ComponentInstance.</summary>
    public float  stressMultiplier { get; private set; }

    /// <summary>
    /// Both indices stay in 0..1; health uses the worse of the two, so the larger damage dominates.
    /// </summary>
    public float fatigueIndex   { get; private set; }
    public float stressPeakIndex{ get; private set; }
    public float health         { get; private set; } = 1f;

    /// <summary>
    /// Once set, only Reset clears it; all damage methods become no-ops after failure.
    /// </summary>
    public bool        hasFailed    { get; private set; }
    public FailureMode failureMode  { get; private set; } = FailureMode.None;

    /// <summary>1 = исправно; 0 = отказ. Кривая: плато 0.6–1.0, падение 0–0.6.</summary>
    static readonly AnimationCurve performanceCurve = new AnimationCurve(
        new Keyframe(0.00f, 0.0f), new Keyframe(0.05f, 0.2f),
        new Keyframe(0.20f, 0.55f), new Keyframe(0.40f, 0.8f),
        new Keyframe(0.60f, 0.95f), new Keyframe(0.80f, 1.0f),
        new Keyframe(1.00f, 1.0f));

    /// <summary>Множитель трения: при health 1 = исправно; к 0 — заклинивание. Резкий рост ниже 0.4.</summary>
    static readonly AnimationCurve frictionCurve = new AnimationCurve(
        new Keyframe(0.00f, 3.0f), new Keyframe(0.05f, 2.5f),
        new Keyframe(0.20f, 1.6f), new Keyframe(0.40f, 1.2f),
        new Keyframe(0.60f, 1.05f), new Keyframe(0.80f, 1.0f),
        new Keyframe(1.00f, 1.0f));

    public float performanceFactor { get; private set; } = 1f;
    public float frictionFactor    { get; private set; } = 1f;

    public ComponentDamageState(string key, string soName, float soStressMultiplier)
    {
        componentKey     = key;
        componentName    = soName;
        stressMultiplier = soStressMultiplier;
        Reset();
    }

    public void AddFatigue(float amount)
    {
        if (hasFailed) return;
        // Scaled by the part's own multiplier. For example, amount 0.1 with multiplier 1.5 adds
        // 0.15, clamped at 1.
        fatigueIndex = Mathf.Clamp01(fatigueIndex + amount * stressMultiplier);
        RecalculateHealth();
    }

    /// <summary>Прямая установка усталости (без учёта stressMultiplier).</summary>
    public void SetFatigueDirectly(float value)
    {
        if (hasFailed) return;
        fatigueIndex = Mathf.Clamp01(value);
        RecalculateHealth();
    }

    public void AddStressPeak(float amount)
    {
        if (hasFailed) return;
        stressPeakIndex = Mathf.Clamp01(stressPeakIndex + amount * stressMultiplier);
        RecalculateHealth();
    }

    public void RecalculateHealth()
    {
        // For example, fatigue 0.3 and peak 0.7 give health 0.3: performance about 0.7, friction
        // about 1.4.
        health = 1f - Mathf.Max(fatigueIndex, stressPeakIndex);
        health = Mathf.Clamp01(health);
        performanceFactor = performanceCurve.Evaluate(health);
        frictionFactor    = frictionCurve.Evaluate(health);
        // Failure is detected here but its mode is not chosen; callers must call SetFailureMode
        // themselves.
        if (health <= 0f && !hasFailed)
            hasFailed = true;
    }

    public void SetFailureMode(FailureMode mode) => failureMode = mode;

    public void Reset()
    {
        fatigueIndex     = 0f;
        stressPeakIndex  = 0f;
        health           = 1f;
        hasFailed        = false;
        failureMode      = FailureMode.None;
        performanceFactor= 1f;
        frictionFactor   = 1f;
    }
}
