using UnityEngine;

/// <summary>
/// При переходе компонента в hasFailed определяет тип безвозвратного отказа
/// (FailureMode.FatigueGradual / FatigueSeizure / ShockSeizure / ShockExplosion).
/// Удар = более тяжёлая версия той же дороги; режим решают обороты и энергия.
/// </summary>
public static class DamageFailureResolver
{
    public static FailureMode Resolve(ComponentDamageState state, float rpm, float totalInertia)
    {
        // A tie between peak and fatigue counts as fatigue, not shock.
        bool shock = state.stressPeakIndex > state.fatigueIndex;
        float rotSpeed = rpm * 2f * Mathf.PI / 60f;
        // Rotational energy is ½·I·ω². For example, 4000 rpm is about 419 rad/s; with I = 0.01
        // that gives about 877 J, which is above 500.
        float energy = 0.5f * totalInertia * rotSpeed * rotSpeed;

        if (shock)
        {
            if (rpm > 4000f && energy > 500f)
                return FailureMode.ShockExplosion;
            // A highly stressed part (multiplier above 1.3) explodes at a lower speed without the
            // energy check.
            if (state.stressMultiplier > 1.3f && rpm > 3000f)
                return FailureMode.ShockExplosion;
            return FailureMode.ShockSeizure;
        }
        // Gradual failure happens only at low speed and with an ordinary stress multiplier.
        if (rpm > 2500f)
            return FailureMode.FatigueSeizure;
        if (state.stressMultiplier > 1.3f && rpm > 1500f)
            return FailureMode.FatigueSeizure;
        return FailureMode.FatigueGradual;
    }
}
