/*
 * Running timing starts from a 12 deg base, adds rpm advance, subtracts MAP retard, and adds
 * octane, head and coolant terms. It is then capped by a compression-ratio maximum and clamped to
 * 5..40 deg. The knock overload subtracts a retard from that result. Cranking and idle timing use
 * their own bases and ranges but share the CR cap and the head bonus helpers.
 */
using UnityEngine;

namespace EngineSimulation.Physics.Calculators
{
    // Spark advance in degrees BTDC: rpm/MAP baseline + CR cap + octane + head tweaks, thermal adjustments.
    public static class SparkCalculator
    {
        private const float MIN_TIMING_DEG = 5.0f;
        private const float MAX_TIMING_DEG = 40.0f;
        private const float IDLE_BASE_TIMING = 12.0f;
        private const float REFERENCE_OCTANE = 95.0f;
        private const float COLD_ENGINE_TEMP_C = 60f;
        private const float WARM_ENGINE_TEMP_C = 90f;
        private const float HOT_ENGINE_TEMP_C = 105f;

        public static float Calculate(
            float compressionRatio,
            CylinderHead head,
            float rpm,
            float map_kPa,
            float ect_C,
            float octaneRating = 91f)
        {
            float crMaxTiming = CalculateCRMaxTiming(compressionRatio);
            float rpmAdvance = CalculateRpmAdvance(rpm);
            float loadRetard = CalculateLoadRetard(map_kPa);
            float octaneAdjustment = CalculateOctaneAdjustment(octaneRating);
            float headEfficiencyBonus = CalculateCombustionEfficiencyBonus(head);
            float tempAdjustment = CalculateTemperatureAdjustment(ect_C);

            // Example with CR 10, no head, 3000 rpm, 101.3 kPa, 90 C and octane 91: 12 + 17.2 - 8
            // - 2 = 19.2 deg, which is under the CR cap of 36.
            float calculatedTiming = IDLE_BASE_TIMING
                + rpmAdvance
                - loadRetard
                + octaneAdjustment
                + headEfficiencyBonus
                + tempAdjustment;

            // Clamp to CR-based maximum AFTER all adjustments
            float result = Mathf.Min(calculatedTiming, crMaxTiming);
            result = Mathf.Clamp(result, MIN_TIMING_DEG, MAX_TIMING_DEG);

            return result;
        }

        public static float Calculate(
            float compressionRatio,
            CylinderHead head,
            float rpm,
            float map_kPa,
            float ect_C,
            float octaneRating,
            float knockRetard_deg)
        {
            float baseTiming = Calculate(compressionRatio, head, rpm, map_kPa, ect_C, octaneRating);
            float timingAfterKnock = baseTiming - knockRetard_deg;
            // Only the 5 deg floor is reapplied here; the 40 deg ceiling comes from the base
            // calculation.
            return Mathf.Max(MIN_TIMING_DEG, timingAfterKnock);
        }

        public static float CalculateCrankingTiming(float compressionRatio, float ect_C)
        {
            float baseTiming = 10.0f;

            if (ect_C < COLD_ENGINE_TEMP_C)
            {
                // Colder than 60 C adds up to 5 deg, reaching the full amount at -20 C; 20 C adds
                // 2.5.
                float coldScale = Mathf.InverseLerp(COLD_ENGINE_TEMP_C, -20f, ect_C);
                baseTiming += coldScale * 5.0f;
            }

            // Lerp clamps its fraction, so CR 9 or lower gets no retard and CR 14 or higher gets
            // the full -3; CR 11.5 gives -1.5.
            float crRetard = Mathf.Lerp(0f, -3.0f, (compressionRatio - 9.0f) / 5.0f);
            baseTiming += crRetard;

            return Mathf.Clamp(baseTiming, MIN_TIMING_DEG, 18.0f);
        }

        public static float CalculateIdleTiming(
            float compressionRatio,
            CylinderHead head,
            float targetIdleRpm,
            float actualRpm,
            float ect_C)
        {
            float baseTiming = 15.0f;

            // Idle speed feedback: 0.02 deg per rpm below target, so 100 rpm low adds 2 deg; the
            // limit of ±5 is reached at 250 rpm of error.
            float rpmCorrection = Mathf.Clamp((targetIdleRpm - actualRpm) * 0.02f, -5.0f, 5.0f);

            if (ect_C < WARM_ENGINE_TEMP_C)
            {
                // Below 90 C idle timing gains up to 5 deg, with the full amount at 20 C; 55 C
                // adds 2.5.
                float coldScale = Mathf.InverseLerp(WARM_ENGINE_TEMP_C, 20f, ect_C);
                baseTiming += coldScale * 5.0f;
            }

            float headBonus = CalculateCombustionEfficiencyBonus(head) * 0.5f;

            float crMaxIdle = CalculateCRMaxTiming(compressionRatio);

            float result = baseTiming + rpmCorrection + headBonus;
            result = Mathf.Min(result, crMaxIdle);
            // Idle timing has a narrower range, 8..25 deg, than running timing.
            result = Mathf.Clamp(result, 8.0f, 25.0f);

            return result;
        }

        private static float CalculateCRMaxTiming(float compressionRatio)
        {
            // Higher compression lowers the cap: CR 8 gives 40, CR 11 gives 34 and CR 14 gives 28.
            float crMax = Mathf.Lerp(40.0f, 28.0f, (compressionRatio - 8.0f) / (14.0f - 8.0f));
            return Mathf.Clamp(crMax, 25.0f, 42.0f);
        }

        private static float CalculateRpmAdvance(float rpm)
        {
            if (rpm < 500f)
            {
                // The pieces join at their boundaries: 4 deg at 500 rpm, 14 at 2000, 22 at 4500
                // and 26 from 8000 up.
                return Mathf.Lerp(0f, 4f, rpm / 500f);
            }
            else if (rpm < 2000f)
            {
                return Mathf.Lerp(4f, 14f, (rpm - 500f) / 1500f);
            }
            else if (rpm < 4500f)
            {
                return Mathf.Lerp(14f, 22f, (rpm - 2000f) / 2500f);
            }

            return Mathf.Lerp(22f, 26f, Mathf.Clamp01((rpm - 4500f) / (8000f - 4500f)));
        }

        private static float CalculateLoadRetard(float map_kPa)
        {
            // Load here is measured against a fixed 101.3 kPa, not against the live barometric
            // reading.
            float loadFraction = map_kPa / 101.3f;

            if (loadFraction < 0.4f)
            {
                return 0f;
            }
            else if (loadFraction < 1.0f)
            {
                // Quadratic for knock protection: steeper retard at high load.
                float t = (loadFraction - 0.4f) / (1.0f - 0.4f);
                // Example at 70.9 kPa: the fraction is 0.7, t is 0.5, so the retard is 2 deg; it
                // reaches 8 at atmospheric.
                return t * t * 8f;
            }
            else
            {
                // Boost: 8 deg at atmospheric, linear above.
                float boostAmount = loadFraction - 1.0f;
                // Example at 151.95 kPa: boost is 0.5, so the retard is 11 deg.
                return 8f + (boostAmount * 6f);
            }
        }

        private static float CalculateOctaneAdjustment(float octaneRating)
        {
            float octaneDelta = octaneRating - REFERENCE_OCTANE;

            if (octaneDelta < 0f)
            {
                // Fuel below 95 octane loses 0.5 deg per point, with no limit.
                return octaneDelta * 0.5f;
            }
            else
            {
                // Fuel above 95 octane gains 0.3 deg per point, capped at 3 deg from 105 octane
                // up.
                return Mathf.Min(octaneDelta * 0.3f, 3f);
            }
        }

        private static float CalculateCombustionEfficiencyBonus(CylinderHead head)
        {
            if (head == null)
            {
                return 0f;
            }

            float effDelta = head.combustionEfficiency - 0.35f;
            // Example: efficiency 0.385 gives half of the 0.07 span, so 1.5 deg; efficiency at or
            // below 0.35 gives zero.
            float bonus = Mathf.Lerp(0f, 3.0f, effDelta / 0.07f);
            return Mathf.Clamp(bonus, 0f, 3.0f);
        }

        private static float CalculateTemperatureAdjustment(float ect_C)
        {
            if (ect_C < COLD_ENGINE_TEMP_C)
            {
                // At 30 C the penalty is 2 deg; the full 4 deg applies at 0 C and colder.
                float coldPenalty = Mathf.InverseLerp(COLD_ENGINE_TEMP_C, 0f, ect_C) * 4f;
                return -coldPenalty;
            }

            if (ect_C > HOT_ENGINE_TEMP_C)
            {
                // Overheating above 105 C retards up to 6 deg at 120 C; 112.5 C gives 3. Between
                // 60 and 105 C no adjustment is made.
                float hotPenalty = Mathf.InverseLerp(HOT_ENGINE_TEMP_C, 120f, ect_C) * 6f;
                return -hotPenalty;
            }

            return 0f;
        }
    }
}
