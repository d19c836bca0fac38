/*
 * Applies one scenario step's state op by choosing from op.kind a single call on the context's
 * thermal manager, damage model, engine, or the GameSettings time scales. Apply is the entry
 * point. The helpers turn the float value into a gear or dyno mode, or the string key into a
 * thermal node. A missing subsystem makes its ops do nothing.
 */
using UnityEngine;

/// <summary>
/// Reads the plain-data state ops of a scenario step and writes them onto the engine, damage model,
/// thermal manager, and settings statics.
/// </summary>
public static class ScenarioStateApplier
{
    /// <summary>
    /// Apply one serialized op to the engine. Unknown kinds are ignored.
    /// </summary>
    public static void Apply(ScenarioContext ctx, ScenarioStateOp op)
    {
        // A null engine skips every op, including the thermal, damage and time-scale ones that
        // never touch the engine.
        if (ctx == null || op == null || ctx.engine == null) return;

        switch (op.kind)
        {
            case StateOpKind.ThermalCold:
                if (ctx.Thermal != null) ctx.Thermal.ResetToAmbient();
                break;

            case StateOpKind.ThermalWarm:
                if (ctx.Thermal != null) ctx.Thermal.SetOperatingTemperature();
                break;

            case StateOpKind.NodeTemp:
                ApplyNodeTemp(ctx, op.key, op.value);
                break;

            case StateOpKind.ComponentHealth:
                if (ctx.Damage != null) ctx.Damage.SetComponentHealth(op.key, op.value);
                break;

            case StateOpKind.ForceFailure:
                if (ctx.Damage != null) ctx.Damage.ForceFailure(op.key);
                break;

            case StateOpKind.CoolantLevel:
                // Only one fluid changes: the current oil level is passed back unchanged. OilLevel
                // below mirrors this for coolant.
                if (ctx.Damage != null) ctx.Damage.SetFluidLevels(op.value, ctx.Damage.oilLevel);
                break;

            case StateOpKind.OilLevel:
                if (ctx.Damage != null) ctx.Damage.SetFluidLevels(ctx.Damage.coolantLevel, op.value);
                break;

            case StateOpKind.Gear:
                // The value is rounded, so 2.6 selects gear 3.
                ApplyGear(ctx, Mathf.RoundToInt(op.value));
                break;

            case StateOpKind.DynoMode:
                ctx.engine.SetDynoMode(ToDynoMode(op.value));
                break;

            case StateOpKind.DynoExcitation:
                // Clamped to 0–1, so 1.4 becomes 1.
                ctx.engine.SetDynoExcitation(Mathf.Clamp01(op.value));
                break;

            case StateOpKind.TimeScaleWarmup:
                // Kept between 0.1 and 10. A value of 0 becomes 0.1.
                GameSettings.WarmupTimeScale = Mathf.Clamp(op.value, 0.1f, 10f);
                break;

            case StateOpKind.TimeScaleDamage:
                // Kept between 0.1 and 100, so 250 becomes 100.
                GameSettings.DamageTimeScale = Mathf.Clamp(op.value, 0.1f, 100f);
                break;
        }
    }

    // 1 = RPMHold, 2 = Ramp, anything else = Manual.
    static DynoSimulation.DynoControlMode ToDynoMode(float v)
    {
        // Rounded first, so 1.4 gives RPMHold, 1.6 gives Ramp, and 0 or 3 gives Manual.
        switch (Mathf.RoundToInt(v))
        {
            case 1: return DynoSimulation.DynoControlMode.RPMHold;
            case 2: return DynoSimulation.DynoControlMode.Ramp;
            default: return DynoSimulation.DynoControlMode.Manual;
        }
    }

    static void ApplyNodeTemp(ScenarioContext ctx, string node, float celsius)
    {
        var th = ctx.Thermal;
        if (th == null || string.IsNullOrEmpty(node)) return;

        ThermalNode n = null;
        // Matching ignores case, so "Oil" and "OIL" both select the oil node.
        switch (node.ToLowerInvariant())
        {
            case "coolant": n = th.CoolantNode; break;
            case "oil": n = th.OilNode; break;
            case "head": n = th.HeadNode; break;
            case "block": n = th.BlockNode; break;
            case "exhaust": n = th.ExhaustNode; break;
            case "clutch": n = th.ClutchNode; break;
        }
        // An unmatched name, or a node property that returns null, logs a warning and leaves all
        // temperatures as they were.
        if (n == null) { Debug.LogWarning($"[Scenario] NodeTemp: unknown thermal node '{node}'."); return; }
        n.SetTemperature(celsius);
    }

    static void ApplyGear(ScenarioContext ctx, int gear)
    {
        // Assert the clutch, select, then open it again.
        ctx.engine.SetClutch(true);
        ctx.engine.SetGear(gear);
        // Whatever the clutch state was before, the op always finishes with SetClutch(false).
        ctx.engine.SetClutch(false);
    }
}
