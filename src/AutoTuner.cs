using UnityEngine;
using EngineSimulation.Physics.Calculators;

/// <summary>
/// Generates tuning tables from engine configuration using the
/// VE, combustion and knock calculators.
/// </summary>
public static class AutoTuner
{
    public struct Options
    {
        public float iatC;             // intake air temperature
        public float ectC;             // engine coolant temperature
        public float knockMargin_deg;  // safety margin below knock limit

        // Intake temperature from the config when available (else 20 °C),
        // 90 °C coolant, 2° knock margin.
        public static Options DefaultsFor(EngineConfig cfg) => new Options
        {
            iatC = cfg != null ? cfg.iatCelsius : 20f,
            ectC = 90f,
            knockMargin_deg = 2f
        };
    }

    // ══════════════════════════════════════════════════
    //  Heuristic VE
    // ══════════════════════════════════════════════════

    public static void FillVE(EngineConfig cfg, Options o)
    {
        // A missing or invalid table is left as it is without any error.
        if (cfg?.veTable == null || !cfg.veTable.IsValid()) return;

        cfg.veTable.FillWithFunction((rpm, map) => VECalculator.Calculate(cfg, rpm, map));
    }

    // ══════════════════════════════════════════════════
    //  Heuristic Lambda
    //  Optimal lambda for each rpm / load cell.
    // ══════════════════════════════════════════════════

    public static void FillLambda(EngineConfig cfg, Options o)
    {
        if (cfg?.lambdaTable == null || !cfg.lambdaTable.IsValid()) return;

        cfg.lambdaTable.FillWithFunction((rpm, map) =>
            CombustionCalculator.OptimalLambda(cfg, rpm, Mathf.Clamp01(map / cfg.baroKPa)));
    }

    // ══════════════════════════════════════════════════
    //  Heuristic Spark
    //  MBT with knock limit.
    //  Uses simplified estimates (no thermodynamics state needed).
    // ══════════════════════════════════════════════════

    public static void FillSpark(EngineConfig cfg, Options o)
    {
        if (cfg?.sparkTable == null || !cfg.sparkTable.IsValid()) return;

        // Checked once, outside the per-cell function, since the lambda table does not change
        // while spark is filled.
        bool lambdaValid = cfg.lambdaTable != null && cfg.lambdaTable.IsValid();
        cfg.sparkTable.FillWithFunction((rpm, map) =>
        {
            float load = Mathf.Clamp01(map / cfg.baroKPa);
            // Calls VECalculator directly, so spark does not depend on the VE table being filled
            // first.
            float rgf = VECalculator.ResidualGasFraction(cfg.camshaft, cfg.exhaustHeader, rpm, map, cfg.compressionRatio, cfg.baroKPa);
            float mbt = CombustionCalculator.MBT(cfg, rpm, load, rgf);

            // Use lambda table if available, else heuristic only
            float lam = lambdaValid ? cfg.lambdaTable.Sample(rpm, map) : CombustionCalculator.OptimalLambda(cfg, rpm, load);
            float knock = KnockCalculator.CalculateLimit(
                cfg.compressionRatio, cfg.fuelOctaneRating,
                map, cfg.baroKPa, lam, o.ectC, o.iatC, rpm, cfg.bore_mm);

            // MBT or the knock limit minus the margin, whichever is lower.
            float result = Mathf.Min(mbt, knock - o.knockMargin_deg);
            // Never below 5 degrees, even when the offset or knock limit would push it lower.
            return Mathf.Max(5f, result - cfg.sparkTimingOffset_deg);
        });
    }

    // ══════════════════════════════════════════════════
    //  Convenience: fill all three in one call
    // ══════════════════════════════════════════════════

    public static void FillAll(EngineConfig cfg, Options o)
    {
        // Lambda goes before spark because FillSpark samples the lambda table for its knock limit.
        FillLambda(cfg, o);
        FillSpark(cfg, o);
        FillVE(cfg, o);
    }

    // ══════════════════════════════════════════════════
    //  Factory-style lambda / spark fill
    // ══════════════════════════════════════════════════

    const float FACTORY_STOICH_LOAD = 0.7f;
    const float FACTORY_PE_FULL_LOAD = 0.9f;
    const float FACTORY_PE_LAMBDA_LOW_RPM = 0.85f;
    const float FACTORY_PE_LAMBDA_HIGH_RPM = 0.81f;
    const float FACTORY_KNOCK_MARGIN_DEG = 6f;

    /// <summary>
    /// Factory-style richness schedule. Unity lambdaTable is air/fuel (bigger =
    /// leaner), so 1.0 is stoichiometric and lower values are richer. Between 70 %
    /// and 90 % load the target blends towards power enrichment, which runs from
    /// lambda 0.85 at low rpm to 0.81 at the rev limiter; below 70 % load, fuelling
    /// is stoichiometric. Spark uses a knock margin of at least 6°.
    /// </summary>
    public static void FillFactory(EngineConfig cfg, Options o)
    {
        if (cfg == null) return;

        if (cfg.lambdaTable != null && cfg.lambdaTable.IsValid())
        {
            // Floor of 1000 avoids a divide by zero when there is no rev limit and keeps the rpm
            // blend finite.
            float rpmTop = Mathf.Max(cfg.revLimiterRPM, 1000f);
            cfg.lambdaTable.FillWithFunction((rpm, map) =>
            {
                float load = Mathf.Clamp01(map / cfg.baroKPa);
                // Example: with the limiter at 7000, 3500 rpm gives lambda 0.83.
                float pe = Mathf.Lerp(FACTORY_PE_LAMBDA_LOW_RPM, FACTORY_PE_LAMBDA_HIGH_RPM, Mathf.Clamp01(rpm / rpmTop));
                // InverseLerp clamps, so below 70 % load the blend is 0 (lambda 1.0) and from 90 %
                // up it is 1.
                float blend = Mathf.InverseLerp(FACTORY_STOICH_LOAD, FACTORY_PE_FULL_LOAD, load);
                return Mathf.Lerp(1f, pe, blend);
            });
        }

        // Options is a struct, so this copy changes the margin without touching the caller's
        // value.
        Options ignitionOptions = o;
        // A larger margin the caller already chose is kept.
        ignitionOptions.knockMargin_deg = Mathf.Max(o.knockMargin_deg, FACTORY_KNOCK_MARGIN_DEG);
        FillSpark(cfg, ignitionOptions);
        // VE still uses the caller's options unchanged.
        FillVE(cfg, o);
    }

    // ══════════════════════════════════════════════════
    //  Cold-start and transient enrichment
    // ══════════════════════════════════════════════════

    /// <summary>
    /// Fill wall film curves (petrol ECU), reset the enrichment module curves to
    /// their defaults, fit crank enrichment to the compensated wall film, and refill
    /// the cold idle target and warm-up enrichment curves.
    /// </summary>
    public static void FillEnrichment(IEngineControl ec, EngineConfig cfg)
    {
        if (ec == null || cfg == null) return;

        // Wall film exists only on PetrolECU; other controls skip the film and crank fit.
        PetrolECU petrol = ec as PetrolECU;
        if (petrol != null)
        {
            WallFilmCompensation wf = petrol.WallFilm;
            FillCurve(wf.FractionCurve, ect => EnginePhysics.FilmFractionAt(ect));
            FillCurve(wf.TauCurve, ect => EnginePhysics.FilmTauAt(ect));
            FillCurve(wf.CrankPuddleCurve, ect => EnginePhysics.CrankPuddleAt(ect));
            wf.Enabled = true;
        }

        CrankEnrichment crankModule = null;
        var modules = ec.GetEnrichmentModules();
        if (modules != null)
        {
            foreach (IEnrichmentModule m in modules)
            {
                if (m is CrankEnrichment crank)
                {
                    // Built with this engine's cranking rpm so the defaults depend on the config.
                    CopyCurveInPlace(new CrankEnrichment(cfg.crankingRPM).DisplayCurve, crank.DisplayCurve);
                    crankModule = crank;
                    continue;
                }
                if (m is AfterStartEnrichment afterStart)
                {
                    AfterStartEnrichment proto = new AfterStartEnrichment();
                    CopyCurveInPlace(proto.ECTCurve, afterStart.ECTCurve);
                    CopyCurveInPlace(proto.DecayCurve, afterStart.DecayCurve);
                    continue;
                }
                // The default depends on the config's cold enrichment value at 40 below.
                if (m is ColdEnrichment cold) { CopyCurveInPlace(new ColdEnrichment(cfg.coldEnrichmentAt40BelowC).DisplayCurve, cold.DisplayCurve); continue; }
                if (m is AccelerationEnrichment accel)
                {
                    // Enrichment curves are refilled from the defaults every build.
                    AccelerationEnrichment proto = new AccelerationEnrichment();
                    CopyCurveInPlace(proto.AdditionCurve, accel.AdditionCurve);
                    CopyCurveInPlace(proto.DurationCurve, accel.DurationCurve);
                    CopyCurveInPlace(proto.ECTScaleCurve, accel.ECTScaleCurve);
                    // Wall film already compensates acceleration, so the added fuel
                    // would be counted twice.
                    if (petrol != null) System.Array.Clear(accel.AdditionCurve.outputs, 0, accel.AdditionCurve.outputs.Length);
                }
            }
        }

        // Runs after the module loop, which first resets the crank curve to its defaults and then
        // overwrites it here.
        if (petrol != null && crankModule != null)
            FillCrankForCompensatedFilm(crankModule.DisplayCurve, cfg);

        ColdIdleTarget idle = ec.GetColdIdleTarget();
        if (idle != null) CopyCurveInPlace(new ColdIdleTarget().DisplayCurve, idle.DisplayCurve);

        // Spark-ignition engines: refill warm-up enrichment from the shared curve.
        if (ec.UsesSparkIgnition())
            CopyCurveInPlace(Curve1D.CreateWarmupEnrichment(), ec.GetWarmupEnrichmentCurve());
    }

    /// <summary>
    /// Crank enrichment for a wall-film-compensated petrol ECU: the table lambda at
    /// cranking rpm divided by the ideal cranking lambda at each coolant
    /// temperature, clamped to 0.5 – 5.
    /// </summary>
    static void FillCrankForCompensatedFilm(Curve1D crank, EngineConfig cfg)
    {
        // Table lambda at a fixed cranking load (85 % of baro).
        float load = cfg.baroKPa * 0.85f;
        // The same fallback as FillSpark, used when there is no valid lambda table.
        float tableLambda = cfg.lambdaTable != null && cfg.lambdaTable.IsValid()
            ? cfg.lambdaTable.Sample(cfg.crankingRPM, load)
            : CombustionCalculator.OptimalLambda(cfg, cfg.crankingRPM, load / cfg.baroKPa);

        // Example: table lambda 1.0 over ideal 0.5 gives 2.0; the result is clamped to 0.5–5.
        FillCurve(crank, ect => Mathf.Clamp(
            tableLambda / EnginePhysics.CrankIdealLambda(ect),
            0.5f, 5f));
    }

    static void FillCurve(Curve1D curve, System.Func<float, float> f)
    {
        if (curve?.inputs == null || curve.outputs == null) return;
        // Arrays of different length: only the shared length is filled and the rest stays as it
        // was.
        int n = Mathf.Min(curve.inputs.Length, curve.outputs.Length);
        for (int i = 0; i < n; i++)
            curve.outputs[i] = f(curve.inputs[i]);
    }

    /// <summary>
    /// Copy src's input axis and outputs into dst, keeping dst's object reference
    /// so holders of the curve see the new values.
    /// </summary>
    static void CopyCurveInPlace(Curve1D src, Curve1D dst)
    {
        if (src?.inputs == null || src.outputs == null || dst == null) return;
        // The arrays are cloned so src and dst never share storage.
        dst.inputs = (float[])src.inputs.Clone();
        dst.outputs = (float[])src.outputs.Clone();
    }

    // ══════════════════════════════════════════════════
    //  Closed-loop VE learning from fuel correction
    //  When the fuel correction drifts at a cell, that cell's VE was off —
    //  scale the four bracketing cells by (1 + trim), trim clamped to ±25 %,
    //  weighted by proximity.
    // ══════════════════════════════════════════════════

    public static void NudgeVEFromTrim(EngineConfig cfg, float rpm, float map, float stft)
    {
        var t = cfg?.veTable;
        // A zero trim returns early and leaves the table unchanged.
        if (t == null || !t.IsValid() || Mathf.Approximately(stft, 0f)) return;

        // Find the 2x2 cell bracketing (rpm, map) and weight by proximity.
        int xi = LowerIndex(t.x, rpm);
        int yi = LowerIndex(t.y, map);
        // The table axes must have at least two points, since xi + 1 is read.
        float xf = Frac(t.x[xi], t.x[xi + 1], rpm);
        float yf = Frac(t.y[yi], t.y[yi + 1], map);

        // Example: a trim of 0.4 is clamped to 0.25, so a cell with full weight rises 25 %.
        float scale = 1f + Mathf.Clamp(stft, -0.25f, 0.25f);
        // The four weights add up to 1; a point sitting exactly on a cell scales only that cell.
        ApplyCellScale(t, xi,     yi,     scale, (1 - xf) * (1 - yf));
        ApplyCellScale(t, xi + 1, yi,     scale, xf       * (1 - yf));
        ApplyCellScale(t, xi,     yi + 1, scale, (1 - xf) * yf);
        ApplyCellScale(t, xi + 1, yi + 1, scale, xf       * yf);
    }

    static void ApplyCellScale(LookupTable2D t, int xi, int yi, float scale, float weight)
    {
        float v = t.GetCell(xi, yi);
        // A weight of 0 leaves the cell unchanged; a weight of 1 applies the full scale.
        t.SetCell(xi, yi, v * Mathf.Lerp(1f, scale, weight));
    }

    // ══════════════════════════════════════════════════
    //  Helpers
    // ══════════════════════════════════════════════════

    static int LowerIndex(float[] axis, float value)
    {
        // Assumes an ascending axis; values below the first point map to index 0.
        int idx = 0;
        for (int i = 0; i < axis.Length - 1; i++)
        {
            if (axis[i] <= value) idx = i;
            else break;
        }
        // Keeps the result at or below length − 2 so the caller's +1 stays in range.
        return Mathf.Clamp(idx, 0, axis.Length - 2);
    }

    static float Frac(float a, float b, float v)
    {
        // Two equal breakpoints would otherwise divide by zero.
        if (b == a) return 0f;
        // Clamped so points outside the axis put all their weight on the edge cells.
        return Mathf.Clamp01((v - a) / (b - a));
    }

}
