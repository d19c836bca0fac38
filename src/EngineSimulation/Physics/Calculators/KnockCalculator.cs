using UnityEngine;

namespace EngineSimulation.Physics.Calculators
{
    // Knock intensity from spark advance against an octane- and condition-based advance limit.
    public static class KnockCalculator
    {
        /// <summary>
        /// CalculateLimit divides by LEAN_LIMIT minus this value, so the two must stay distinct
        /// with the lean limit larger.
        /// </summary>
        public const float LAMBDA_KNOCK_PEAK = 1.4f; // mixture knock tendency peaks here

        public const float LAMBDA_LEAN_LIMIT = 1.7f; // lean misfire begins here. Kept above the peak so they never overlap.

        public static float Calculate(
            float sparkAdvance_degBTDC,
            float compressionRatio,
            float octaneRating,
            float map_kPa,
            float baro_kPa,
            float lambda,
            float ect_C,
            float iat_C,
            float rpm,
            float bore_mm = 86f)
        {
            // Checked before the limit so that lambda at or past 1.7 always returns 0.
            if (lambda >= LAMBDA_LEAN_LIMIT)
                return 0f; // no fuel, nothing to detonate

            float limit = CalculateLimit(compressionRatio, octaneRating, map_kPa, baro_kPa, lambda, ect_C, iat_C, rpm, bore_mm);
            float excess = sparkAdvance_degBTDC - limit;
            if (excess <= 0f)
                return 0f;

            // Quadratic in the excess. 5 deg over the limit gives 1.0, and 10 deg gives 4.0. There
            // is no upper cap.
            return excess * excess / 25f;
        }

        /// <summary>
        /// The advance the engine can carry without knock: an octane base minus compression,
        /// boost charge heating, ECT and IAT heating, a lambda term, an rpm term and a bore term,
        /// never below 5 deg.
        /// </summary>
        public static float CalculateLimit(
            float compressionRatio,
            float octaneRating,
            float map_kPa,
            float baro_kPa,
            float lambda,
            float ect_C,
            float iat_C,
            float rpm,
            float bore_mm = 86f)
        {
            // 87 octane gives 40 deg, and each octane point adds 1 deg.
            float baseAdvance = 40f + (octaneRating - 87f) * 1.0f;

            float crProduct = Mathf.Max(0f, (compressionRatio - 8f) * 2f);

            // Boost charge heating grows with the square of the pressure ratio.
            float pr = map_kPa / baro_kPa;
            // baro_kPa is not guarded, so a zero value divides by zero. At atmospheric pressure
            // (pr = 1) this still removes 18 deg.
            float boostHeat = pr * pr * 18f;

            float ectHeat = Mathf.Max(0f, (ect_C - 90f) * 0.15f);
            float iatHeat = Mathf.Max(0f, (iat_C - 30f) * 0.08f);

            // Knock tendency rises from rich toward lambda 1.4, then falls off toward the lean limit.
            float crPenalty;
            // Rich of 1.0 the penalty goes negative, down to -3, which raises the limit. It
            // reaches +8 at lambda 1.4.
            if (lambda <= KnockCalculator.LAMBDA_KNOCK_PEAK)
                crPenalty = Mathf.Clamp((lambda - 1.0f) * 20f, -3f, 8f);
            else
            {
                // leanT is 1 at the peak, so the two branches meet at 8, and it falls to 0 at the
                // lean limit.
                float leanT = (KnockCalculator.LAMBDA_LEAN_LIMIT - lambda) / (KnockCalculator.LAMBDA_LEAN_LIMIT - KnockCalculator.LAMBDA_KNOCK_PEAK);
                crPenalty = 8f * Mathf.Clamp01(leanT);
            }

            // Positive below 3000 rpm (up to 3 at 0 rpm) and negative above (down to -2 from 5000
            // rpm). Because it is subtracted, low rpm lowers the limit.
            float rpmBonus = Mathf.Clamp((3000f - rpm) / 1000f, -2f, 3f);

            // Bigger bore = longer flame travel = more knock tendency: ~0.15 deg per mm above 86 mm.
            float boreBonus = (bore_mm - 86f) * 0.15f;

            // The 5 deg floor keeps the limit positive however the penalties add up.
            return Mathf.Max(baseAdvance - crProduct - boostHeat - ectHeat - iatHeat - crPenalty - rpmBonus - boreBonus, 5f);
        }
    }
}
