/*
 * Petrol lambda is found by dividing MAP by barometric pressure (floored at 90 kPa) to get load,
 * looking up a piecewise load curve, then multiplying by a coolant factor and a high-rpm factor
 * and clamping to 0.75..1.10. The seven-argument overload reuses that result and adds an
 * after-start enrichment for the first 30 s while the engine is below 80 C. Diesel uses a separate
 * lean curve with its own cold trim and range. ShouldCutFuel is an independent overrun check.
 */
using UnityEngine;

namespace EngineSimulation.Physics.Calculators
{
    // Planned lambda target from MAP vs atmosphere, with coolant-temp and high-rpm enrichment layers.
    public static class LambdaCalculator
    {
        private const float LAMBDA_STOICH = 1.0f;
        private const float LAMBDA_WOT_RICH = 0.87f;
        private const float LAMBDA_CRUISE_LEAN = 1.05f;
        private const float LAMBDA_COLD_START = 0.75f;
        private const float COLD_ENGINE_TEMP_C = 40f;
        private const float WARM_ENGINE_TEMP_C = 80f;
        private const float HIGH_RPM_THRESHOLD = 6000f;

        public static float Calculate(
            CylinderHead head,
            float rpm,
            float throttle,
            float ect_C,
            float map_kPa,
            float baro_kPa)
        {
            // load = MAP / atmospheric; throttle is not used here.
            float load = Mathf.Clamp(map_kPa / Mathf.Max(baro_kPa, 90.0f), 0.0f, 3.0f);

            // The two factors multiply, so cold and rich-load enrichment stack instead of taking
            // the richer of the two.
            float lambdaBase = CalculateLoadBasedLambda(load, head);
            float coldEnrich = CalculateColdEnrichmentFactor(ect_C);
            float lambda = lambdaBase * coldEnrich;

            float highRpmFactor = CalculateHighRpmEnrichmentFactor(rpm, load);
            lambda = lambda * highRpmFactor;

            // The lower clamp binds easily: at -10 C the cold factor alone is 0.75, so any load
            // richer than stoichiometric is held at 0.75.
            return Mathf.Clamp(lambda, LAMBDA_COLD_START, 1.10f);
        }

        public static float Calculate(
            CylinderHead head,
            float rpm,
            float throttle,
            float ect_C,
            float map_kPa,
            float baro_kPa,
            float timeSinceStart_s)
        {
            float lambda = Calculate(head, rpm, throttle, ect_C, map_kPa, baro_kPa);

            // Both conditions are needed; a warm engine or one past 30 s skips this step.
            if (timeSinceStart_s < 30f && ect_C < WARM_ENGINE_TEMP_C)
            {
                // Example at 15 s: 0.90 ramps halfway to 1.0, giving 0.95.
                float decay = Mathf.Lerp(0.90f, 1.0f, timeSinceStart_s / 30f);
                float coldScale = Mathf.InverseLerp(WARM_ENGINE_TEMP_C, -10f, ect_C);
                // The decay is scaled by coldness: at 35 C coldScale is 0.5, so 0.95 becomes
                // 0.975; at 80 C or warmer it has no effect.
                decay = Mathf.Lerp(1.0f, decay, coldScale);
                lambda *= decay;
            }

            return Mathf.Clamp(lambda, LAMBDA_COLD_START, 1.10f);
        }

        public static bool ShouldCutFuel(float rpm, float throttle, float minCutoffRpm = 1500f)
        {
            // Fuel is cut only when the throttle is almost closed (under 2%) and rpm is above the
            // cutoff.
            return throttle < 0.02f && rpm > minCutoffRpm;
        }

        public static float CalculateDiesel(
            CylinderHead head,
            float rpm,
            float throttle,
            float ect_C,
            float map_kPa,
            float baro_kPa)
        {
            float load = Mathf.Clamp01(map_kPa / Mathf.Max(baro_kPa, 90.0f));
            // Load is capped at 1 here, so boost does not enrich further; load 0.5 gives lambda
            // 1.85.
            float lambdaBase = Mathf.Lerp(2.5f, 1.2f, load);

            if (ect_C < COLD_ENGINE_TEMP_C)
            {
                float coldScale = Mathf.InverseLerp(COLD_ENGINE_TEMP_C, -10f, ect_C);
                float coldEnrich = Mathf.Lerp(1.0f, 0.90f, coldScale);
                lambdaBase *= coldEnrich;
            }

            // Diesel lambda stays between 1.1 and 3.0, always leaner than the petrol range.
            return Mathf.Clamp(lambdaBase, 1.1f, 3.0f);
        }

        private static float CalculateLoadBasedLambda(float load, CylinderHead head)
        {
            float headFactor = head != null ? head.combustionEfficiency : 0.35f;

            // Leaner WOT target for higher combustion efficiency
            float wotRich = Mathf.Lerp(LAMBDA_WOT_RICH, 0.92f, (headFactor - 0.30f) / 0.15f);
            // Example with head efficiency 0.35: the Lerp fraction is 0.333, so wotRich is about
            // 0.887.
            wotRich = Mathf.Clamp(wotRich, 0.85f, 0.93f);

            float lambda;
            if (load > 1.0f)
            {
                // Above atmospheric pressure the mixture enriches by 0.10 per unit of extra load:
                // load 1.5 gives about 0.837, never below 0.78.
                lambda = Mathf.Max(wotRich - 0.10f * (load - 1.0f), 0.78f);
            }
            else if (load < 0.30f)
            {
                // Light load runs lean, moving from 1.05 at zero load down to stoichiometric at
                // 0.30.
                lambda = Mathf.Lerp(LAMBDA_CRUISE_LEAN, LAMBDA_STOICH, load / 0.30f);
            }
            else if (load < 0.70f)
            {
                lambda = 1.0f;
            }
            else if (load < 0.85f)
            {
                // Between load 0.70 and 0.85 the target blends from stoichiometric to wotRich, so
                // the curve has no jump.
                float t = (load - 0.70f) / (0.85f - 0.70f);
                lambda = Mathf.Lerp(LAMBDA_STOICH, wotRich, t);
            }
            else
            {
                lambda = wotRich;
            }

            return lambda;
        }

        private static float CalculateColdEnrichmentFactor(float ect_C)
        {
            if (ect_C >= WARM_ENGINE_TEMP_C)
                return 1.0f;

            if (ect_C <= -10f)
                return LAMBDA_COLD_START;

            float coldScale = Mathf.InverseLerp(WARM_ENGINE_TEMP_C, -10f, ect_C);
            // Example at 35 C: coldScale is 0.5, giving a factor of 0.875.
            float enrichment = Mathf.Lerp(1.0f, LAMBDA_COLD_START, coldScale);

            return enrichment;
        }

        private static float CalculateHighRpmEnrichmentFactor(float rpm, float load)
        {
            // High-rpm enrichment applies only at 6000 rpm or more with at least half load.
            if (rpm < HIGH_RPM_THRESHOLD || load < 0.50f)
                return 1.0f;

            float rpmScale = Mathf.InverseLerp(HIGH_RPM_THRESHOLD, 8000f, rpm);
            float loadScale = Mathf.InverseLerp(0.50f, 0.90f, load);
            // Full effect is a 5% richer mixture at 8000 rpm and load 0.9; 7000 rpm at load 0.9
            // gives 0.975.
            float enrichment = 1.0f - 0.05f * rpmScale * loadScale;

            return enrichment;
        }
    }
}
