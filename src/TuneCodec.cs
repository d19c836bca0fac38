/*
 * Moves an engine tune in both directions between the live control objects and a keyed
 * TunePayload. Capture reads curves from the enrichment modules, the cold idle target and, for a
 * PetrolECU, the wall film. It also reads scalars and 2-D tables from EngineConfig and stores
 * copies under the constant keys below. Apply looks up the same keys and writes the values back
 * onto the same objects. Curves and tables are copied rather than shared, saved data holding NaN
 * or infinity is skipped, and most config scalars pass through Clamp with the current value as
 * fallback.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bridges live engine state to and from TunePayload, the serialisable tune container.
///
/// Capture walks the tune surface: the IEngineControl interface (warmup curve, enrichment modules, cold idle target), the PetrolECU extras (knock, closed loop, wall film) and the EngineConfig instance (fuel/spark LUTs, boost target, and tuning scalars like the rev limiter and idle PI gains). Apply copies every saved value back onto the same live objects.
///
/// Values are range-guarded with finite checks so a corrupted save is skipped. Missing keys on Apply leave the ECU exactly as it was.
/// </summary>
public static class TuneCodec
{
    // Curve keys.
    public const string K_ECU_WARMUP        = "ecu_warmup";
    /// <summary>
    /// These strings are the persisted identity of each entry. Payload lookups compare them
    /// exactly, so renaming one makes earlier saves miss that entry on Apply.
    /// </summary>
    public const string K_CRANK             = "crank";
    public const string K_ASE_ECT           = "ase_ect";
    public const string K_ASE_DECAY         = "ase_decay";
    public const string K_COLD_ENRICH       = "cold_enrich";
    public const string K_AE_ADD            = "ae_add";
    public const string K_AE_DUR            = "ae_dur";
    public const string K_AE_ECT            = "ae_ect";
    public const string K_FILM_X            = "film_x";
    public const string K_FILM_TAU          = "film_tau";
    public const string K_FILM_PUDDLE       = "film_puddle";
    public const string K_COLD_IDLE         = "cold_idle";        // legacy absolute cold idle curve, read-only now
    public const string K_COLD_IDLE_OFS     = "cold_idle_ofs";    // ColdIdleTarget offset curve (rpm)

    // Scalar keys.
    public const string S_OCTANE            = "octane";
    public const string S_SPARK_OFFSET      = "sparkOffset";
    public const string S_IDLE_TARGET_RPM   = "idleTargetRPM";
    public const string S_REV_LIMITER_RPM   = "revLimiterRPM";
    public const string S_REV_LIMITER_BAND  = "revLimiterSoftBand";
    public const string S_REV_LIMITER_CUT   = "revLimiterCutMode";
    public const string S_DFCO_DELAY        = "dfcoDelay";
    public const string S_DFCO_MIN_ECT      = "dfcoMinECT";
    public const string S_COLD_ENRICH_SEED  = "coldEnrichSeed";
    public const string S_CRANK_FUEL_MULT   = "crankFuelMult";
    public const string S_CLOSED_LOOP_MINECT = "closedLoopMinECT";
    public const string S_KNOCK_SENSITIVITY = "knockSensitivity";
    public const string S_KNOCK_CUTOFF_RPM  = "knockCutoffRPM";
    public const string S_CLOSED_LOOP_ENABLE = "closedLoopEnabled";
    public const string S_FILM_COMP_ENABLE  = "filmCompEnabled";
    public const string S_BOOST_TRIM        = "boostTrim";
    public const string S_OVERBOOST_MARGIN  = "overboostMargin";
    public const string S_IDLE_CL_ENABLE    = "idleClosedLoop";
    public const string S_IDLE_KP           = "idleKp";
    public const string S_IDLE_KI           = "idleKi";
    public const string S_IDLE_KD           = "idleKd";
    public const string S_IDLE_INT_CLAMP    = "idleIntClamp";
    public const string S_IDLE_OPEN_AIR     = "idleOpenAir";
    public const string S_IDLE_ANTISTALL    = "idleAntiStall";

    // 2-D table keys.
    public const string T_VE                = "ve";
    public const string T_LAMBDA            = "lambda";
    public const string T_SPARK             = "spark";
    public const string T_BOOST             = "boost";

    /// <summary>
    /// Snapshot every persisted axis of the ECU + config tune surface into a new TunePayload.
    /// </summary>
    public static TunePayload Capture(IEngineControl ec, EngineConfig cfg)
    {
        TunePayload p = new TunePayload();
        // Any null input returns an empty but non-null payload.
        if (ec == null || cfg == null) return p;

        CaptureCurve(p, K_ECU_WARMUP, ec.GetWarmupEnrichmentCurve());

        IReadOnlyList<IEnrichmentModule> modules = ec.GetEnrichmentModules();
        if (modules != null)
        {
            // Modules are matched by concrete type in this order, and a module of none of these
            // types contributes nothing. If two modules share a type, the later one's curves
            // overwrite the earlier ones, because SetCurve replaces by key.
            foreach (IEnrichmentModule m in modules)
            {
                if (m is CrankEnrichment crank)        CaptureCurve(p, K_CRANK,       crank.DisplayCurve);
                else if (m is AfterStartEnrichment ase){ CaptureCurve(p, K_ASE_ECT,    ase.ECTCurve); CaptureCurve(p, K_ASE_DECAY, ase.DecayCurve); }
                else if (m is ColdEnrichment cold)     CaptureCurve(p, K_COLD_ENRICH,  cold.DisplayCurve);
                else if (m is AccelerationEnrichment ae){ CaptureCurve(p, K_AE_ADD, ae.AdditionCurve); CaptureCurve(p, K_AE_DUR, ae.DurationCurve); CaptureCurve(p, K_AE_ECT, ae.ECTScaleCurve); }
            }
        }

        // Cold idle: the tune records the offset curve (rpm added on top of the idle setpoint vs ECT) as
        // K_COLD_IDLE_OFS. An older save carried an absolute K_COLD_IDLE curve instead; Apply re-bases that as
        // (curve - idleTargetRPM).
        ColdIdleTarget cit = ec.GetColdIdleTarget();
        // Capture only ever writes the offset key; the legacy absolute K_COLD_IDLE key is never
        // produced here.
        if (cit != null)
            CaptureCurve(p, K_COLD_IDLE_OFS, cit.DisplayCurve);

        p.SetScalar(S_OCTANE,           cfg.fuelOctaneRating);
        p.SetScalar(S_SPARK_OFFSET,     cfg.sparkTimingOffset_deg);
        p.SetScalar(S_IDLE_TARGET_RPM,  cfg.idleTargetRPM);
        p.SetScalar(S_REV_LIMITER_RPM,  cfg.revLimiterRPM);
        p.SetScalar(S_REV_LIMITER_BAND, cfg.revLimiterSoftBandRPM);
        // The enum is stored as its integer value; Apply reads 0.5 or above as Spark and
        // anything lower as Fuel.
        p.SetScalar(S_REV_LIMITER_CUT,  (int)cfg.revLimiterCutMode);
        p.SetScalar(S_DFCO_DELAY,       cfg.dfcoDelay_s);
        p.SetScalar(S_DFCO_MIN_ECT,     cfg.dfcoMinECT_C);
        p.SetScalar(S_COLD_ENRICH_SEED, cfg.coldEnrichmentAt40BelowC);
        p.SetScalar(S_CRANK_FUEL_MULT,  cfg.crankingFuelMultiplier);
        p.SetScalar(S_CLOSED_LOOP_MINECT, cfg.closedLoopMinECT_C);
        // Flags are stored as 1 or 0, and Apply treats any value of 0.5 or more as true.
        p.SetScalar(S_IDLE_CL_ENABLE,   cfg.idleClosedLoopEnabled ? 1f : 0f);
        p.SetScalar(S_IDLE_KP,          cfg.idleKp);
        p.SetScalar(S_IDLE_KI,          cfg.idleKi);
        p.SetScalar(S_IDLE_KD,          cfg.idleKd);
        p.SetScalar(S_IDLE_INT_CLAMP,   cfg.idleIntegralClamp);
        p.SetScalar(S_IDLE_OPEN_AIR,    cfg.idleOpenLoopAirflow);
        p.SetScalar(S_IDLE_ANTISTALL,   cfg.idleAntiStallEnabled ? 1f : 0f);

        // Knock, closed-loop and wall-film values exist only on PetrolECU, so a payload captured
        // from any other IEngineControl has none of these keys.
        if (ec is PetrolECU pecu)
        {
            p.SetScalar(S_KNOCK_SENSITIVITY, pecu.KnockSensitivity);
            p.SetScalar(S_KNOCK_CUTOFF_RPM,  pecu.KnockCutoffRPM);
            p.SetScalar(S_CLOSED_LOOP_ENABLE, pecu.closedLoopEnabled ? 1f : 0f);
            CaptureCurve(p, K_FILM_X,      pecu.WallFilm.FractionCurve);
            CaptureCurve(p, K_FILM_TAU,    pecu.WallFilm.TauCurve);
            CaptureCurve(p, K_FILM_PUDDLE, pecu.WallFilm.CrankPuddleCurve);
            p.SetScalar(S_FILM_COMP_ENABLE, pecu.WallFilm.Enabled ? 1f : 0f);
        }

        CaptureTable(p, T_VE,     cfg.veTable);
        CaptureTable(p, T_LAMBDA, cfg.lambdaTable);
        CaptureTable(p, T_SPARK,  cfg.sparkTable);
        // Boost trim and overboost margin are saved only alongside a boost table. An engine with
        // no boost table writes none of these three keys.
        if (cfg.boostTargetTable != null)
        {
            CaptureTable(p, T_BOOST, cfg.boostTargetTable);
            p.SetScalar(S_BOOST_TRIM, cfg.boostTrim_kPa);
            p.SetScalar(S_OVERBOOST_MARGIN, cfg.overboostMargin_kPa);
        }

        return p;
    }

    /// <summary>
    /// Copy every value in the payload onto the live ECU + EngineConfig. Missing keys are a graceful no-op.
    /// </summary>
    public static void Apply(TunePayload payload, IEngineControl ec, EngineConfig cfg)
    {
        // Any null argument makes Apply return without touching anything.
        if (payload == null || ec == null || cfg == null) return;

        // Each ApplyCurve call writes into the existing live curve object and replaces only its
        // point arrays.
        ApplyCurve(payload, K_ECU_WARMUP, ec.GetWarmupEnrichmentCurve());

        IReadOnlyList<IEnrichmentModule> modules = ec.GetEnrichmentModules();
        if (modules != null)
        {
            foreach (IEnrichmentModule m in modules)
            {
                if (m is CrankEnrichment crank)        ApplyCurve(payload, K_CRANK,      crank.DisplayCurve);
                else if (m is AfterStartEnrichment ase){ ApplyCurve(payload, K_ASE_ECT, ase.ECTCurve); ApplyCurve(payload, K_ASE_DECAY, ase.DecayCurve); }
                else if (m is ColdEnrichment cold)     ApplyCurve(payload, K_COLD_ENRICH, cold.DisplayCurve);
                else if (m is AccelerationEnrichment ae){ ApplyCurve(payload, K_AE_ADD, ae.AdditionCurve); ApplyCurve(payload, K_AE_DUR, ae.DurationCurve); ApplyCurve(payload, K_AE_ECT, ae.ECTScaleCurve); }
            }
        }

        ColdIdleTarget cit = ec.GetColdIdleTarget();
        if (cit != null)
        {
            // Current schema: the offset curve carries its own axis + rpm data, as-is.
            if (payload.GetCurve(K_COLD_IDLE_OFS) != null)
            {
                ApplyCurve(payload, K_COLD_IDLE_OFS, cit.DisplayCurve);
            }
            else
            {
                // Back-compat: an older save carried the absolute K_COLD_IDLE curve. Derive the offset curve
                // as (abs - idleTargetRPM) on the same axis, clamped at 0.
                Curve1D abs = payload.GetCurve(K_COLD_IDLE);
                // A legacy curve that fails the finite check is ignored, and the live offset curve
                // keeps its current points.
                if (abs != null && IsFiniteCurve(abs))
                {
                    // The idle target used for re-basing comes from the saved scalar, not from
                    // cfg. It is clamped to 400-3000, with 850 for a missing or non-finite value.
                    // Example: a saved target of 800 turns an absolute point of 1400 rpm into an
                    // offset of 600, while a point of 700 gives -100, raised to 0.
                    float tgt = 850f;
                    if (payload.TryGetScalar(S_IDLE_TARGET_RPM, out float savedTarget))
                        tgt = Clamp(savedTarget, 400, 3000, 850);
                    Curve1D offs = cit.DisplayCurve;
                    // The axis is cloned so the live curve does not share an array with the
                    // payload.
                    offs.inputs = (float[])abs.inputs.Clone();
                    float[] offsetOutputs = new float[abs.outputs.Length];
                    for (int o = 0; o < offsetOutputs.Length; ++o)
                        offsetOutputs[o] = Mathf.Max(0f, abs.outputs[o] - tgt);
                    offs.outputs = offsetOutputs;
                }
            }
        }

        // Each config scalar is written only when its key is present. Clamp falls back to the
        // current cfg value, so NaN or infinity leaves the field unchanged. Finite values outside
        // the range are pinned to the nearest bound, e.g. a saved octane of 150 becomes 130.
        if (payload.TryGetScalar(S_OCTANE, out float octane))
            cfg.fuelOctaneRating = Clamp(octane, 40, 130, cfg.fuelOctaneRating);
        if (payload.TryGetScalar(S_SPARK_OFFSET, out float sparkOff))
            cfg.sparkTimingOffset_deg = Clamp(sparkOff, -30, 30, cfg.sparkTimingOffset_deg);
        if (payload.TryGetScalar(S_IDLE_TARGET_RPM, out float idleRpm))
            cfg.idleTargetRPM = Clamp(idleRpm, 0, 10000, cfg.idleTargetRPM);
        if (payload.TryGetScalar(S_REV_LIMITER_RPM, out float revLim))
            cfg.revLimiterRPM = Clamp(revLim, 0, 20000, cfg.revLimiterRPM);
        if (payload.TryGetScalar(S_REV_LIMITER_BAND, out float revBand))
            cfg.revLimiterSoftBandRPM = Clamp(revBand, 0, 1500, cfg.revLimiterSoftBandRPM);
        // The cut mode bypasses Clamp. Any value of 0.5 or more selects Spark; anything lower,
        // including negatives and NaN (which compares false), selects Fuel.
        if (payload.TryGetScalar(S_REV_LIMITER_CUT, out float revCut))
            cfg.revLimiterCutMode = revCut >= 0.5f ? LimiterCutMode.Spark : LimiterCutMode.Fuel;
        if (payload.TryGetScalar(S_DFCO_DELAY, out float dfcoDelay))
            cfg.dfcoDelay_s = Clamp(dfcoDelay, 0, 3, cfg.dfcoDelay_s);
        if (payload.TryGetScalar(S_DFCO_MIN_ECT, out float dfcoEct))
            cfg.dfcoMinECT_C = Clamp(dfcoEct, 0, 90, cfg.dfcoMinECT_C);
        if (payload.TryGetScalar(S_COLD_ENRICH_SEED, out float coldSeed))
            cfg.coldEnrichmentAt40BelowC = Clamp(coldSeed, 1, 4, cfg.coldEnrichmentAt40BelowC);
        if (payload.TryGetScalar(S_CRANK_FUEL_MULT, out float crankMult))
            cfg.crankingFuelMultiplier = Clamp(crankMult, 1, 5, cfg.crankingFuelMultiplier);
        if (payload.TryGetScalar(S_CLOSED_LOOP_MINECT, out float clMinEct))
            cfg.closedLoopMinECT_C = Clamp(clMinEct, 40, 90, cfg.closedLoopMinECT_C);
        if (payload.TryGetScalar(S_IDLE_CL_ENABLE, out float clEnable))
            cfg.idleClosedLoopEnabled = clEnable >= 0.5f;
        if (payload.TryGetScalar(S_IDLE_KP, out float clKp))
            cfg.idleKp = Clamp(clKp, 0f, 0.05f, cfg.idleKp);
        if (payload.TryGetScalar(S_IDLE_KI, out float clKi))
            cfg.idleKi = Clamp(clKi, 0f, 0.01f, cfg.idleKi);
        if (payload.TryGetScalar(S_IDLE_KD, out float clKd))
            cfg.idleKd = Clamp(clKd, 0f, 0.005f, cfg.idleKd);
        if (payload.TryGetScalar(S_IDLE_INT_CLAMP, out float clClamp))
            cfg.idleIntegralClamp = Clamp(clClamp, 0.01f, 0.5f, cfg.idleIntegralClamp);
        if (payload.TryGetScalar(S_IDLE_OPEN_AIR, out float openAir))
            cfg.idleOpenLoopAirflow = Clamp(openAir, 0f, 0.5f, cfg.idleOpenLoopAirflow);
        if (payload.TryGetScalar(S_IDLE_ANTISTALL, out float antiStall))
            cfg.idleAntiStallEnabled = antiStall >= 0.5f;

        if (ec is PetrolECU pecu)
        {
            // These PetrolECU values are assigned exactly as stored, with no Clamp range or finite
            // check at this point.
            if (payload.TryGetScalar(S_KNOCK_SENSITIVITY, out float ks))
                pecu.KnockSensitivity = ks;
            if (payload.TryGetScalar(S_KNOCK_CUTOFF_RPM, out float kc))
                pecu.KnockCutoffRPM = kc;
            if (payload.TryGetScalar(S_CLOSED_LOOP_ENABLE, out float clEn))
                pecu.closedLoopEnabled = clEn >= 0.5f;

            ApplyCurve(payload, K_FILM_X,      pecu.WallFilm.FractionCurve);
            ApplyCurve(payload, K_FILM_TAU,    pecu.WallFilm.TauCurve);
            ApplyCurve(payload, K_FILM_PUDDLE, pecu.WallFilm.CrankPuddleCurve);
            // Unlike the other entries, a missing film-enable key sets Enabled to false instead of
            // leaving it unchanged.
            pecu.WallFilm.Enabled = payload.TryGetScalar(S_FILM_COMP_ENABLE, out float fe) && fe >= 0.5f;
        }

        // Tables are passed by ref so ApplyTable can install a new table when the config field is
        // null.
        ApplyTable(payload, T_VE,     ref cfg.veTable);
        ApplyTable(payload, T_LAMBDA, ref cfg.lambdaTable);
        ApplyTable(payload, T_SPARK,  ref cfg.sparkTable);
        // The boost table, trim and margin are applied only if the config already has a boost
        // table; otherwise the saved boost entries are ignored.
        if (cfg.boostTargetTable != null)
        {
            ApplyTable(payload, T_BOOST, ref cfg.boostTargetTable);
            if (payload.TryGetScalar(S_BOOST_TRIM, out float trim))
                cfg.boostTrim_kPa = Clamp(trim, -300, 300, cfg.boostTrim_kPa);
            if (payload.TryGetScalar(S_OVERBOOST_MARGIN, out float ob))
                cfg.overboostMargin_kPa = Clamp(ob, 5, 100, cfg.overboostMargin_kPa);
        }
    }

    // ----- Helpers -----

    static void CaptureCurve(TunePayload payload, string key, Curve1D live)
    {
        // Curves with null point arrays are not saved at all. Apply later finds no key for them
        // and leaves that live curve alone.
        if (live == null || live.inputs == null || live.outputs == null) return;
        // The payload keeps a clone, so later edits to the live curve do not change the snapshot.
        payload.SetCurve(key, CloneCurve(live));
    }

    static void ApplyCurve(TunePayload payload, string key, Curve1D live)
    {
        if (live == null) return;
        Curve1D saved = payload.GetCurve(key);
        if (saved == null) return;
        // A saved curve must pass IsFiniteCurve, or the live curve is left untouched. Only inputs
        // and outputs are replaced, so the live curve keeps its own labels and units.
        if (!IsFiniteCurve(saved)) return;
        live.inputs  = (float[])saved.inputs.Clone();
        live.outputs = (float[])saved.outputs.Clone();
    }

    static void CaptureTable(TunePayload payload, string key, LookupTable2D live)
    {
        // Tables that fail IsValid are not saved. The payload gets a new LookupTable2D filled by
        // CopyFrom, not the live reference.
        if (live == null || !live.IsValid()) return;
        LookupTable2D copy = new LookupTable2D();
        copy.CopyFrom(live);
        payload.SetTable(key, copy);
    }

    static void ApplyTable(TunePayload payload, string key, ref LookupTable2D live)
    {
        LookupTable2D saved = payload.GetTable(key);
        // A saved table must pass IsValid and hold only finite values before anything is written.
        if (saved == null || !saved.IsValid() || !IsFiniteTable(saved)) return;

        if (live == null)
        {
            live = new LookupTable2D();
            live.CopyFrom(saved);
            return;
        }

        // Shape mismatch: resample the saved table onto the live axes instead of replacing them.
        if (live.IsValid() && !AxesMatch(live, saved))
        {
            // Each live cell is refilled by sampling the saved table at that cell's axis
            // coordinates. The live breakpoints stay where they are, and values come from
            // saved.Sample.
            live.FillWithFunction((x, y) => saved.Sample(x, y));
            return;
        }

        // Reached when the axes match or the live table fails IsValid; the live object is
        // overwritten from the saved one in place.
        live.CopyFrom(saved);
    }

    static bool AxesMatch(LookupTable2D a, LookupTable2D b)
    {
        // Axes match only when both lengths are equal and every breakpoint differs by at most
        // 0.01. For example, 1000 against 1000.005 matches, but 1000 against 1000.02 does not.
        if (a.x.Length != b.x.Length || a.y.Length != b.y.Length) return false;
        for (int i = 0; i < a.x.Length; ++i)
            if (Mathf.Abs(a.x[i] - b.x[i]) > 0.01f) return false;
        for (int j = 0; j < a.y.Length; ++j)
            if (Mathf.Abs(a.y[j] - b.y[j]) > 0.01f) return false;
        return true;
    }

    static bool IsFiniteTable(LookupTable2D t)
    {
        // Only the value grid is scanned for NaN or infinity here; the axis arrays are not
        // scanned.
        if (!t.IsValid()) return false;
        for (int i = 0; i < t.values.Length; ++i)
            if (float.IsNaN(t.values[i]) || float.IsInfinity(t.values[i])) return false;
        return true;
    }

    /// <summary>Deep-copy a Curve1D, including its input/output label + units strings.</summary>
    static Curve1D CloneCurve(Curve1D src)
    {
        // Null point arrays become empty arrays in the copy, and the label and unit strings are
        // carried over.
        return new Curve1D
        {
            inputLabel  = src.inputLabel,
            inputUnits  = src.inputUnits,
            outputLabel = src.outputLabel,
            outputUnits = src.outputUnits,
            inputs  = src.inputs  != null ? (float[])src.inputs.Clone()  : new float[0],
            outputs = src.outputs != null ? (float[])src.outputs.Clone() : new float[0],
        };
    }

    /// <summary>True when a Curve1D has matched-length input/output arrays with at least two points and no NaN/inf. A degenerate saved curve fails this and gets skipped.</summary>
    static bool IsFiniteCurve(Curve1D c)
    {
        if (c.inputs == null || c.outputs == null) return false;
        if (c.inputs.Length < 2 || c.inputs.Length != c.outputs.Length) return false;
        for (int i = 0; i < c.inputs.Length; ++i)
        {
            if (float.IsNaN(c.inputs[i])  || float.IsInfinity(c.inputs[i]))  return false;
            if (float.IsNaN(c.outputs[i]) || float.IsInfinity(c.outputs[i])) return false;
        }
        return true;
    }

    static float Clamp(float value, float min, float max, float fallback)
    {
        // Non-finite input returns fallback without clamping; finite input is clamped to [min,
        // max]. For example, Clamp(NaN, 0, 3, 1.2) gives 1.2 and Clamp(4, 0, 3, 1.2) gives 3.
        if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
        return Mathf.Clamp(value, min, max);
    }
}
