using UnityEngine;

/// <summary>
/// What leaves the tailpipe this tick: gas flow and temperature, the share lost through leaks,
/// and what the gas carries (steam, oil vapour, soot, unburnt fuel, misfire puffs). Filled by
/// ExhaustEmissionModel; read by the exhaust smoke and the damage visuals. All contaminants are
/// 0..1 strengths.
/// </summary>
public struct ExhaustEmissionState
{
    /// <summary>True while the crank turns and gas flows through the exhaust.</summary>
    public bool active;
    /// <summary>Exhaust volume flow at gas temperature, litres per second (~60 L/s = loaded engine).</summary>
    public float flow_Lps;
    /// <summary>Gas temperature at the outlet, °C.</summary>
    public float gasTemp_C;
    /// <summary>Share of the gas escaping through exhaust leaks before the tailpipe (0..0.8).</summary>
    public float leakFraction;
    /// <summary>White steam from coolant burnt through a leaking head gasket.</summary>
    public float coolantSteam;
    /// <summary>Blue-grey oil smoke from blow-by past worn rings.</summary>
    public float oilVapour;
    /// <summary>Black smoke from running rich under load.</summary>
    public float soot;
    /// <summary>Thin white condensation while the exhaust metal is still cold.</summary>
    public float condensationSteam;
    /// <summary>Strength of the visible puff from misfired charges (&gt; 0.3 puffs).</summary>
    public float misfirePuff;
    /// <summary>Share of the cylinder fuel leaving unburnt (grey haze, fuel smell).</summary>
    public float unburntFuel;

    /// <summary>
    /// How thick the plume looks, 0..1: soot counts fully, oil smoke and coolant steam strongly,
    /// condensation and unburnt fuel a little.
    /// </summary>
    public float Opacity => Mathf.Clamp01(
        soot + 0.7f * oilVapour + 0.6f * coolantSteam + 0.3f * condensationSteam + 0.3f * unburntFuel);
}
