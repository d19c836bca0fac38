using UnityEngine;

namespace EngineSimulation.Physics.Calculators
{
    /// <summary>
    /// Volumetric efficiency (VE): the fraction of swept volume actually admitted per cycle, in percent.
    /// </summary>
    public static class VECalculator
    {
        // Reference values for the factor normalizations below.
        private const float REFERENCE_VALVE_DIAMETER_MM = 33f;   // ~1.30" intake valve
        private const float REFERENCE_BORE_MM = 83f;
        private const float REFERENCE_CYLINDER_L = 0.46f;        // ~460cc per cylinder
        private const float REFERENCE_FLOW_COEFFICIENT = 0.65f;
        private const float REFERENCE_CAM_LIFT_MM = 9f;

        // Intake runner resonance: Helmholtz model with runner end correction.
        private const float SPEED_OF_SOUND_MS = 343f;            // room temperature
        private const float INTAKE_RESONANCE_MAX_BOOST = 0.13f;  // +13% VE at peak tuning
        /// <summary>
        /// Converts the Helmholtz frequency to engine rpm. Changing it moves every resonance peak.
        /// </summary>
        private const float HELMHOLTZ_TO_RPM = 25.7f;            // Helmholtz frequency to engine rpm
        private const float RUNNER_END_CORRECTION = 0.6f;        // flanged open-end correction (* runner radius)

        // Exhaust primary tuning.
        private const float EXHAUST_EFFECTIVE_DURATION_DEG = 180f;
        /// <summary>
        /// Declared but not referenced in this class.
        /// </summary>
        private const float HEADER_TUNING_CONSTANT = 21600f;

        // Soft ceiling above the knee; the hard maximum is a numeric safety net.
        private const float VE_SOFT_KNEE = 95f;
        private const float VE_SOFT_MAX = 118f;
        private const float VE_HARD_MAX = 125f;
        private const float RESIDUAL_POLYTROPIC_N = 1.3f;        // polytropic exponent for re-expansion of the residual
        private const float OVERLAP_BACKFLOW_SCALE = 0.04f;      // residual added by backflow during valve overlap
        private const float OVERLAP_REFERENCE_DEG = 30f;         // overlap the backflow term is normalized against
        private const float RESIDUAL_MAX = 0.75f;                // residual fraction ceiling
        private const float BACKPRESSURE_REFERENCE_RPM = 4000f;  // speed at which the exhaust back-pressure rating applies
        private const float VALVE_FLOAT_SPAN_RPM = 800f;         // rpm span over which valve float ramps from none to full
        private const float VALVE_FLOAT_FLOOR = 0.35f;           // VE factor at full valve float

        public static float CalculateGenericBaseline(float rpm, float map_kPa, float baro_kPa)
        {
            // Bell-shaped rpm curve around 4200 rpm, scaled down slightly at part load.
            float rpmFactor = (rpm - 4200f) / 2600f;
            // Factor range is 0.88..1.0, peaking at 4200 rpm. The 55..100 clamp rarely binds.
            float runnerFactor = 0.88f + 0.12f * Mathf.Exp(-rpmFactor * rpmFactor);
            float loadFactor = Mathf.Lerp(0.92f, 1.0f, Mathf.Clamp01(map_kPa / Mathf.Max(baro_kPa, 1.0f)));
            return Mathf.Clamp(82f * runnerFactor * loadFactor, 55f, 100f);
        }

        /// <summary>
        /// Volumetric efficiency in percent. Port flow, cam timing, intake resonance, exhaust scavenging,
        /// residual gas and valve float combine multiplicatively on an 85% baseline; above the soft knee
        /// the result approaches VE_SOFT_MAX, and VE_HARD_MAX is the final clamp.
        /// </summary>
        public static float Calculate(
            CylinderHead head,
            Camshaft cam,
            IntakeManifold intake,
            ExhaustHeader exhaust,
            float rpm,
            float map_kPa,
            int cylinders,
            float displacement_L,
            float compressionRatio,
            float baro_kPa,
            float bore_mm = 83f)
        {
            // If any of the four parts is missing, the result is a flat 85%, skipping all factors
            // including valve float.
            if (head == null || cam == null || intake == null || exhaust == null)
            {
                return 85f;
            }

            // Applied here and again inside ResidualGasFraction, which is also public and called
            // directly.
            if (rpm < 100f) rpm = 100f;   // floor for the low-rpm terms

            float ve = 85f;
            float portFlowFactor = CalculatePortFlowFactor(head, cam, bore_mm);
            // Max(cylinders, 1) avoids division by zero for a config with 0 cylinders.
            float camTimingFactor = CalculateCamTimingFactor(cam, rpm, displacement_L / Mathf.Max(cylinders, 1));
            float resonanceFactor = CalculateIntakeResonanceFactor(intake, rpm, cylinders, displacement_L, compressionRatio);
            float scavengingFactor = CalculateExhaustScavengingFactor(exhaust, rpm, cylinders);
            float residualFactor = 1.0f - ResidualGasFraction(cam, exhaust, rpm, map_kPa, compressionRatio, baro_kPa);
            float floatFactor = CalculateValveFloatFactor(head, rpm);
            float rawVE = ve * portFlowFactor * camTimingFactor * resonanceFactor * scavengingFactor
                * residualFactor * floatFactor;
            // Soft ceiling first, then the hard clamp. The 12% floor keeps the charge from
            // collapsing to zero.
            return Mathf.Clamp(SoftCeiling(rawVE), 12f, VE_HARD_MAX);
        }

        /// <summary>Boosted variant: applies the pressurized-charge gain on top of the NA value.</summary>
        public static float Calculate(
            CylinderHead head,
            Camshaft cam,
            IntakeManifold intake,
            ExhaustHeader exhaust,
            ForcedInduction forcedInduction,
            float rpm,
            float map_kPa,
            int cylinders,
            float displacement_L,
            float compressionRatio,
            float baro_kPa,
            float bore_mm = 83f)
        {
            float ve = Calculate(head, cam, intake, exhaust, rpm, map_kPa, cylinders, displacement_L, compressionRatio, baro_kPa, bore_mm);
            if (forcedInduction != null && forcedInduction.IsBoosted())
            {
                // Fixed 101.3 and not baro_kPa. Example: 200 kPa gives a ratio of about 1.97, a
                // lerp of about 0.90, and VE times about 1.78.
                float loadRatio = map_kPa / 101.3f;
                if (loadRatio > 1f)
                {
                    // Boost raises charge density; the gain tapers off as the pressure ratio rises.
                    float boostGainTaper = Mathf.Lerp(1.0f, 0.85f, (loadRatio - 1f) / 1.5f);
                    ve *= loadRatio * boostGainTaper;
                }
            }
            // The wider 180 cap allows boosted VE above the naturally aspirated 125 hard max.
            return Mathf.Clamp(ve, 12f, 180f);
        }

        /// <summary>Wrapper taking EngineConfig directly.</summary>
        public static float Calculate(EngineConfig config, float rpm, float map_kPa)
        {
            if (config == null)
            {
                return 85f;
            }
            return Calculate(
                config.cylinderHead,
                config.camshaft,
                config.intakeManifold,
                config.exhaustHeader,
                config.forcedInduction,
                rpm,
                map_kPa,
                config.cylinders,
                config.displacementL,
                config.compressionRatio,
                config.baroKPa,
                config.bore_mm);
        }

        /// <summary>
        /// Residual gas fraction of the next charge, NOT a VE factor: the clearance volume re-expanding against
        /// the exhaust-to-intake pressure ratio, plus backflow during valve overlap.
        /// </summary>
        public static float ResidualGasFraction(Camshaft cam, ExhaustHeader exhaust, float rpm, float map_kPa, float compressionRatio, float baro_kPa)
        {
            if (cam == null)
            {
                return 0f;
            }
            if (rpm < 100f) rpm = 100f;   // floor for the low-rpm terms
            float p = Mathf.Max(map_kPa, 1.0f);
            float exhaustKPa = Mathf.Max(baro_kPa, 1.0f);
            float rpmNorm = rpm / BACKPRESSURE_REFERENCE_RPM;
            float exhaustBackPressureKPa = (exhaust != null ? exhaust.backPressure_kPa : 4f);
            // Ratio of exhaust-side pressure to MAP. Back-pressure scales with the square of rpm
            // relative to 4000 rpm.
            float exhaustToMapRatio = (exhaustKPa + exhaustBackPressureKPa * rpmNorm * rpmNorm) / p;
            // Clearance share, 1/(CR-1). The floor of 1 avoids division by zero or by a negative
            // for CR of 2 or less.
            float clearanceShare = 1.0f / Mathf.Max(compressionRatio - 1f, 1f);
            // Residual re-expansion only counts when exhaust pressure exceeds MAP. Under boost
            // this term is 0.
            float expanded = Mathf.Pow(Mathf.Max(exhaustToMapRatio, 1.0f), 1.0f / RESIDUAL_POLYTROPIC_N);
            float dwellScav = clearanceShare * (expanded - 1f);

            // Overlap backflow grows with the square of overlap and with the pressure margin, and falls with rpm.
            float ovp = cam.GetValveOverlap_deg();
            float overlapBackflow = 0f;
            // Backflow only when exhaust-side pressure exceeds MAP, which excludes most boosted
            // running.
            if (ovp > 0f && exhaustToMapRatio > 1.0f)
            {
                float overlapNorm = ovp / OVERLAP_REFERENCE_DEG;
                overlapNorm *= overlapNorm;
                // The 1000/rpm term gives less time for backflow at speed. The rpm floor caps this
                // at 10.
                float backflowTime = 1000f / rpm;
                float backpressureMargin = Mathf.Sqrt(exhaustToMapRatio - 1f);
                overlapBackflow = OVERLAP_BACKFLOW_SCALE * overlapNorm * backflowTime * backpressureMargin;
            }

            return Mathf.Clamp(dwellScav + overlapBackflow, 0f, RESIDUAL_MAX);
        }

        private static float CalculatePortFlowFactor(CylinderHead head, Camshaft cam, float bore_mm)
        {
            // Valve size relative to the reference valve, scaled for valve count and bore.
            float valveRatio = head.intakeValveDiameter_mm / REFERENCE_VALVE_DIAMETER_MM;
            int intakeValves = head.GetIntakeValveCount();
            if (intakeValves != 2)
            {
                // More intake valves scale by the square root of their count over 2, so 3 valves
                // gives about 1.22.
                valveRatio *= Mathf.Sqrt(intakeValves / 2f);
            }
            // A non-positive or unset bore skips the normalization rather than dividing by it.
            if (bore_mm > 1f)
            {
                valveRatio *= REFERENCE_BORE_MM / bore_mm;
            }

            // Port flow coefficient is part of the cylinder head spec.
            float portFlowRatio = head.intakePortFlowCoefficient / REFERENCE_FLOW_COEFFICIENT;

            // sqrt keeps the port term from dominating the other factors.
            float flowFactor = Mathf.Sqrt(Mathf.Max(0f, valveRatio * portFlowRatio));
            float liftFactor = cam.intakeLift_mm / REFERENCE_CAM_LIFT_MM;
            // Lift at 0.8 of the reference maps to 0.9 and lift at 1.2 to 1.1. Lerp clamps, so the
            // later 0.85..1.15 clamp cannot bind.
            liftFactor = Mathf.Lerp(0.9f, 1.1f, (liftFactor - 0.8f) / 0.4f);
            liftFactor = Mathf.Clamp(liftFactor, 0.85f, 1.15f);
            float valveCountFactor = head.valvesPerCylinder >= 4 ? 1.0f : 0.95f;
            return flowFactor * liftFactor * valveCountFactor;
        }

        /// <summary>Valve float: above the head's max rpm, VE falls off linearly to VALVE_FLOAT_FLOOR over
        /// VALVE_FLOAT_SPAN_RPM. A head without a max rpm never floats.</summary>
        private static float CalculateValveFloatFactor(CylinderHead head, float rpm)
        {
            // A maxRPM of 0 or less means no float limit.
            if (head.maxRPM <= 0f || rpm <= head.maxRPM)
            {
                return 1.0f;
            }
            float rpmFraction = Mathf.Clamp01((rpm - head.maxRPM) / VALVE_FLOAT_SPAN_RPM);
            return Mathf.Lerp(1.0f, VALVE_FLOAT_FLOOR, rpmFraction);
        }

        /// <summary>Soft corner instead of a hard cap: identity at or below the knee, approaches VE_SOFT_MAX
        /// smoothly above it.</summary>
        private static float SoftCeiling(float rawVE)
        {
            if (rawVE <= VE_SOFT_KNEE)
            {
                return rawVE;
            }
            // Must equal VE_SOFT_MAX - VE_SOFT_KNEE, so the curve has slope 1 at the knee and
            // tends to 118.
            const float range = 23f;   // VE_SOFT_MAX - VE_SOFT_KNEE: continuous value and slope at the knee, smooth climb to VE_SOFT_MAX
            float excess = rawVE - VE_SOFT_KNEE;
            return VE_SOFT_KNEE + range * (1f - Mathf.Exp(-excess / range));
        }

        private static float CalculateCamTimingFactor(Camshaft cam, float rpm, float cylinderVolume_L)
        {
            // Peak-VE rpm from intake duration; bigger cylinders peak lower.
            float peakRpm = cam.intakeDuration_deg * 25f;
            if (cylinderVolume_L > 0.01f)
            {
                // Cube-root scaling: a cylinder twice the reference volume peaks at about 0.79
                // times the rpm.
                peakRpm *= Mathf.Pow(REFERENCE_CYLINDER_L / cylinderVolume_L, 1f / 3f);
            }
            float breadth = peakRpm * (0.4f + cam.aggressiveness * 0.2f);           // more aggressive cams widen the band
            float lobe = Mathf.Exp(-((rpm - peakRpm) * (rpm - peakRpm)) / (2f * breadth * breadth));
            // Away from the peak VE drops to 0.75. This reuses RESIDUAL_MAX, so changing that
            // ceiling also changes this floor.
            float liftCurve = Mathf.Lerp(RESIDUAL_MAX, 1.0f, lobe);
            // Overlap adds up to 12% at high rpm, phased in from 3500 rpm.
            float overlap = cam.GetValveOverlap_deg();
            // Lerp clamps, so overlap of 60 deg or more gives the full 12%.
            float overlapGain = Mathf.Lerp(1.0f, 1.12f, overlap / 60f);
            float overlapOnsetRpm = 3500f;
            float durationCurve = Mathf.Lerp(1.0f, overlapGain, Mathf.Clamp01((rpm - overlapOnsetRpm) / 3000f));
            return liftCurve * durationCurve;
        }

        /// <summary>Intake runner resonance: Helmholtz frequency of runner and cylinder, converted to rpm,
        /// with a Gaussian gain around it scaled by plenum size and runner smoothness.</summary>
        private static float CalculateIntakeResonanceFactor(
            IntakeManifold intake, float rpm, int cylinders, float displacement_L, float compressionRatio)
        {
            float runnerRadius_m = intake.runnerDiameter_mm / 1000f / 2f;
            float runnerArea_m2 = Mathf.PI * runnerRadius_m * runnerRadius_m;
            float runnerLength_m = intake.runnerLength_mm / 1000f;
            if (runnerLength_m < 0.01f || runnerArea_m2 < 1e-6f || cylinders < 1 || displacement_L <= 0f)
            {
                return 1.0f;
            }

            float cylinderVolume_m3 = displacement_L / 1000f / cylinders;
            float cr = Mathf.Max(compressionRatio, 5f);
            // (cr+1)/(2(cr-1)) is the mean cylinder volume over the stroke, relative to swept
            // volume.
            float effectiveVolume_m3 = cylinderVolume_m3 * (cr + 1f) / (2f * (cr - 1f));
            float effectiveLength_m = runnerLength_m + RUNNER_END_CORRECTION * runnerRadius_m;
            float resonanceRpm = SPEED_OF_SOUND_MS / (2f * Mathf.PI)
                * Mathf.Sqrt(runnerArea_m2 / (effectiveVolume_m3 * effectiveLength_m)) * HELMHOLTZ_TO_RPM;

            float plenumRatio = Mathf.Clamp01(intake.plenumVolume_liters / Mathf.Max(displacement_L, 0.1f));
            float plenumFactor = Mathf.Lerp(0.7f, 1.0f, Mathf.Clamp01(plenumRatio / 0.8f));

            float width = resonanceRpm * 0.25f;
            float rpmOffset = rpm - resonanceRpm;
            float resonanceGain = INTAKE_RESONANCE_MAX_BOOST * Mathf.Exp(-(rpmOffset * rpmOffset) / (2f * width * width));
            float smoothness = intake.flowSmoothness;
            // flowSmoothness is not clamped here, so values above 1 raise the peak past 13%.
            return 1.0f + resonanceGain * smoothness * plenumFactor;
        }

        /// <summary>Exhaust scavenging: a Gaussian gain around the primary-length tuned rpm, shaped by collector
        /// type, cylinder count and primaries per collector, reduced by back-pressure.</summary>
        private static float CalculateExhaustScavengingFactor(ExhaustHeader exhaust, float rpm, int cylinders)
        {
            if (exhaust.primaryLength_mm < 100f)
            {
                return 1.0f;
            }
            // Shorter primaries tune to higher rpm. Example: 800 mm primaries of 40 mm diameter
            // tune to about 4737 rpm.
            float tunedRpm = 3888000f / (exhaust.primaryLength_mm + exhaust.primaryDiameter_mm * 0.5f);
            float collectorFactor = exhaust.collectorType switch
            {
                ExhaustHeader.CollectorType.SteppedMerge => RESIDUAL_POLYTROPIC_N,
                ExhaustHeader.CollectorType.MergedCollector => 0.8f,
                ExhaustHeader.CollectorType.TriY => 1.0f,
                ExhaustHeader.CollectorType.LogStyle => 1.5f,
                _ => 1.0f,
            };
            int pulsesPerCollector = Mathf.Max(1, exhaust.primariesPerCollector);
            // Cylinder counts other than 4 trade a low-rpm loss for a high-rpm gain, blended from
            // 3000 to 7000 rpm.
            float collectorCountFactor = Mathf.Lerp(1f - (cylinders - 4) * 0.02f, 1f + (cylinders - 4) * 0.01f, Mathf.Clamp01((rpm - 3000f) / 4000f));
            // Lerp clamps, so a single primary gives 1.05 and six or more give 0.95.
            float pulseCountFactor = Mathf.Lerp(1.05f, 0.95f, (pulsesPerCollector - 1f) / 5f);
            float resonanceWidth = tunedRpm * 0.2f * collectorFactor;
            float rpmOffset = tunedRpm - rpm;
            float resonance = (exhaust.collectorType == ExhaustHeader.CollectorType.LogStyle ? 0.02f : 0.05f) * Mathf.Exp(-(rpmOffset * rpmOffset) / (2f * resonanceWidth * resonanceWidth));
            // Lerp clamps, so back-pressure of 10 kPa or more costs the full 5%.
            float backPressureFactor = Mathf.Lerp(1.0f, 0.95f, exhaust.backPressure_kPa / 10f);
            return (1f + resonance) * backPressureFactor * collectorCountFactor * pulseCountFactor;
        }
    }
}
