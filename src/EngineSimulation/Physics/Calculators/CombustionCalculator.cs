using UnityEngine;
namespace EngineSimulation.Physics.Calculators
{
    public static class CombustionCalculator
    {
        const float REF_CR = 9.5f;
        const float REF_RESIDUAL = 0.18f;
        const float RESIDUAL_ADVANCE_PER_UNIT = 55f;
        const float REF_BORE_MM = 86f;
        const float REF_COMB_EFF = 0.35f;
        const float GAMMA_MINUS_ONE = 0.3f;
        const float IND_FACTOR = 0.78f;
        const float THERMAL_EFF_MIN = 0.30f;
        const float THERMAL_EFF_MAX = 0.47f;

        /// <summary>
        /// Clamps to 0.30..0.47. Example: CR 10 gives otto = 1 - 10^-0.3, about 0.499; times 0.78
        /// is about 0.389 with a reference head.
        /// </summary>
        public static float ThermalEfficiency(EngineConfig config)
        {
            // A floor of 5 keeps the Otto term positive and away from the small-ratio end for bad
            // or unset compression ratios.
            float rc = Mathf.Max(config.compressionRatio, 5.0f);
            float otto = 1.0f - Mathf.Pow(rc, -GAMMA_MINUS_ONE);
            // The square root damps the head effect, and the clamp keeps it within 15% either way.
            // A null head counts as the reference, giving a factor of 1.
            float combFactor = Mathf.Clamp(
                Mathf.Sqrt((config.cylinderHead != null
                    ? config.cylinderHead.combustionEfficiency
                    : REF_COMB_EFF) / REF_COMB_EFF),
                0.85f, 1.15f);
            return Mathf.Clamp(otto * IND_FACTOR * combFactor, THERMAL_EFF_MIN, THERMAL_EFF_MAX);
        }

        public static float OptimalLambda(EngineConfig config, float rpm, float load)
        {
            // Richer with load and rpm, a little leaner for efficient heads, richer again on boost
            load = Mathf.Clamp01(load);
            // t goes from 0 at 800 rpm to 1 at 6800 rpm and is clamped outside that range.
            float t = Mathf.Clamp01((rpm - 800f) / 6000f);
            float base_ = Mathf.Lerp(0.98f, 0.88f, load) - t * 0.02f;

            if (config.cylinderHead != null)
            {
                // Each 0.07 of efficiency above 0.35 adds 0.02 lambda, capped at +0.03. Heads
                // below the reference never enrich here.
                float flow = Mathf.Clamp((config.cylinderHead.combustionEfficiency - REF_COMB_EFF) / 0.07f * 0.02f, 0f, 0.03f);
                base_ += flow;
            }

            if (config.camshaft != null)
            {
                base_ -= config.camshaft.aggressiveness * t * 0.03f;
            }

            if (config.forcedInduction != null && config.forcedInduction.IsBoosted())
            {
                // load was clamped to 0..1 above, so this is always 0. Only the fixed 0.02
                // richening applies when boosted.
                float boost = Mathf.Max(0f, load - 1f);
                base_ -= 0.02f + boost * 0.06f;
            }

            return Mathf.Clamp(base_, 0.80f, 1.05f);
        }

        /// <summary>
        /// Maximum brake torque timing (MBT): spark advance (deg BTDC) for the current conditions:
        /// rpm, load, CR, bore, head combustion efficiency and residual fraction.
        /// residualFraction < 0 means "unknown" (no residual term applied).
        /// </summary>
        public static float MBT(EngineConfig config, float rpm, float load, float residualFraction = -1f)
        {
            load = Mathf.Clamp01(load);
            float t = Mathf.Clamp01((rpm - 800f) / 6000f);
            // Base advance rises with rpm and with falling load.
            float mbt = Mathf.Lerp(22f, 34f, t);
            mbt += (1f - load) * 10f;

            if (residualFraction >= 0f)
            {
                // Example: residual 0.28 gives (0.28 - 0.18) * 55 = 5.5 deg of extra advance. The
                // clamp limits this term to -3..+18.
                float rf = (residualFraction - REF_RESIDUAL) * RESIDUAL_ADVANCE_PER_UNIT;
                mbt += Mathf.Clamp(rf, -3f, 18f);
            }

            mbt += (REF_CR - config.compressionRatio) * 1.0f;     // lower CR advances MBT
            mbt += (config.bore_mm - REF_BORE_MM) * 0.06f;        // larger bore needs a bit more advance
            if (config.cylinderHead != null)
            {
                // Capped at 2 deg, reached at efficiency 0.49. Heads below 0.35 add nothing.
                float eff = Mathf.Clamp((config.cylinderHead.combustionEfficiency - REF_COMB_EFF) / 0.07f, 0f, 2f);
                mbt -= eff;                                        // fast-burn heads need less advance
            }

            return Mathf.Clamp(mbt, 8f, 50f);
        }

        /// <summary>
        /// Misfire / partial-burn margin around the no-misfire mixture-adequacy threshold.
        /// Higher load and higher rpm give less combustion-time for fuel preparation.
        /// Returns 0 (combust fully), else 0..1 intensity.
        /// </summary>
        public static float MisfireIntensity(float adequacy, float load, float rpmRatio)
        {
            load = Mathf.Clamp01(load);
            rpmRatio = Mathf.Clamp01(rpmRatio);
            // Threshold 0.68 at light load, 0.74 at full load, plus up to 0.04 with rpm
            float thr = Mathf.Lerp(0.68f, 0.74f, load) + rpmRatio * 0.04f;
            // The unclamped range is already 0.68..0.78, so this clamp only matters if the lerp
            // inputs change.
            thr = Mathf.Clamp(thr, 0.66f, 0.80f);
            if (adequacy >= thr) return 0f;              // comfortably burning

            // Deficit is scaled so that adequacy 0.38 reaches full intensity. The 0.05 floor
            // guards the division if the threshold ever nears 0.38.
            float d = Mathf.Clamp01((thr - adequacy) / Mathf.Max(thr - 0.38f, 0.05f));
            // High load scales the intensity up, light load scales it down.
            return Mathf.Clamp01(Mathf.Pow(d, 1.5f) * Mathf.Lerp(0.85f, 1.2f, load));
        }
    }
}
