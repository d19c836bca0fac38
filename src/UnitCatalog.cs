using System.Collections.Generic;
using UnityEngine;

/// <summary>One selectable unit for a quantity.
///
/// `scale` and `offset` provide the display formula:
///   displayed = ((canonical * scale) + offset)
///   canonical = ((displayed - offset) / scale)
///
/// The offset lets units with a different zero point (°F) share the formula.</summary>
public readonly struct UnitDef
{
    /// <summary>
    /// A saved id that is renamed or removed no longer matches, and Load then drops that pick back
    /// to metric.
    /// </summary>
    public readonly string id;            // stable key for PlayerPrefs — NEVER the display string
    public readonly string symbol;        // what Format() appends: "psi", "°F"
    public readonly string displayName;   // what the dropdown shows: "°F", "PS"
    public readonly float scale;          // displayed = canonical * scale (+ offset)
    /// <summary>
    /// Only absolute temperature uses a nonzero offset; any row used for differences must keep it
    /// at 0, or ΔT values get shifted by 32.
    /// </summary>
    public readonly float offset;         // Celsius↔Fahrenheit only. 0 everywhere else. ABSOLUTE temps only.
    public readonly int decimals;         // default decimal places
    /// <summary>
    /// This unit's scale is a multiplier on the ratio: AFR's scale of 1 becomes 14.7 by default.
    /// </summary>
    public readonly bool usesStoich;      // scale is multiplied by DisplayUnits.StoichAFR at convert time

    public UnitDef(string id, string symbol, string displayName, float scale, int decimals,
                    float offset = 0f, bool usesStoich = false)
    {
        this.id = id; this.symbol = symbol; this.displayName = displayName;
        this.scale = scale; this.decimals = decimals;
        this.offset = offset; this.usesStoich = usesStoich;
    }

    /// <summary>
    /// default(UnitDef) has a null id, so it is invalid; EffectiveScale then treats it as scale 1,
    /// offset 0.
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(id);
}

/// <summary>A named group of units one tap of the selector switches ALL of.</summary>
public sealed class UnitPreset
{
    public readonly string id;            // "metric" / "imperial" — what the PlayerPrefs PRESET key stores
    public readonly string displayName;   // "Metric" / "Imperial"
    public readonly IReadOnlyDictionary<UnitQuantity, string> units;

    public UnitPreset(string id, string displayName, Dictionary<UnitQuantity, string> units)
    {
        this.id = id; this.displayName = displayName; this.units = units;
    }
}

/// <summary>
/// Display-unit tables. Ids are stable across releases: never renumber, never reuse.
/// Adding a unit is adding a row; a stale saved pick resolves to the default.
/// </summary>
public static class UnitCatalog
{
    // scale/offset are chosen so that SHOWN = (CANONICAL * scale) + offset.
    const float C_TO_F = 9f / 5f;                       // 1.8  — also the °C→°F delta scale

    // The canonical unit of every quantity here is its first row, whose scale is 1.

    public const string PRESET_METRIC = "metric";
    /// <summary>
    /// These ids are written to PlayerPrefs, so changing them makes earlier saves fall back to
    /// metric.
    /// </summary>
    public const string PRESET_IMPERIAL = "imperial";
    /// <summary>
    /// Custom is never looked up with FindPreset; it is only the tracked state when neither preset
    /// matches.
    /// </summary>
    public const string PRESET_CUSTOM = "custom";

    public static UnitPreset FindPreset(string id)
    {
        foreach (var p in Presets) if (p.id == id) return p;
        return null;
    }

    /// <summary>The quantity whose selection a follower takes its unit from.</summary>
    public static UnitQuantity LeaderOf(UnitQuantity q)
    {
        switch (q)
        {
            // A rate shares its leader's selection and only changes the symbol to "/s"; its scale
            // has no offset.
            case UnitQuantity.PressureRate: return UnitQuantity.PressureAbs;
            case UnitQuantity.TemperatureDelta: return UnitQuantity.Temperature;
            default: return q;
        }
    }

    /// <summary>
    /// Each list's first row is the canonical unit and also the fallback for unknown ids. Putting a
    /// different row first changes what every stored value means.
    /// </summary>
    static readonly Dictionary<UnitQuantity, UnitDef[]> _options = new Dictionary<UnitQuantity, UnitDef[]>
    {
        [UnitQuantity.PressureAbs] = new[] {
            new UnitDef("kPa", "kPa",  "kPa (absolute)", 1f,             0),
            new UnitDef("bar", "bar(a)","bar (absolute)",0.01f,         2),
            new UnitDef("psi", "psia", "psi (absolute)", 0.14503776f,   1),
        },
        [UnitQuantity.PressureGauge] = new[] {
            new UnitDef("bar", "bar",  "bar",            0.01f,         2),
            new UnitDef("psi", "psi",  "psi",            0.14503776f,   1),
            new UnitDef("kPa", "kPa",  "kPa",            1f,             0),
        },
        [UnitQuantity.PressureRate] = new[] {                                   // kPa/s leads
            new UnitDef("kPa", "kPa/s","kPa/s",          1f,             0),
            new UnitDef("bar", "bar/s","bar/s",          0.01f,         2),
            new UnitDef("psi", "psi/s","psi/s",          0.14503776f,   1),
        },
        [UnitQuantity.Temperature] = new[] {
            new UnitDef("C",   "°C",   "°C (Celsius)",   1f,             0,   0f,   false),
            new UnitDef("F",   "°F",   "°F (Fahrenheit)",C_TO_F,         0,   32f,  false),
        },
        [UnitQuantity.TemperatureDelta] = new[] {                               // its own group — an offset unit has no place in ΔT
            new UnitDef("C",   "°C",   "°C",             1f,             0),
            new UnitDef("F",   "°F",   "°F",             C_TO_F,         0),      // scale only — NO offset
        },
        [UnitQuantity.Torque] = new[] {
            new UnitDef("Nm",  "Nm",   "Nm",             1f,             0),
            new UnitDef("lbft","lb·ft","lb·ft",          0.7375622f,     0),
        },
        [UnitQuantity.Power] = new[] {
            new UnitDef("kW",  "kW",   "kW",             1f,             1),
            new UnitDef("hp",  "hp",   "hp (mechanical)",1.341022f,      0),
            new UnitDef("PS",  "PS",   "PS (metric horsepower)",1.3596216f,0),
        },
        [UnitQuantity.Mixture] = new[] {
            new UnitDef("lambda","λ",       "λ (Lambda)", 1f,             2),    // canonical
            new UnitDef("afr", "AFR",      "AFR (air-fuel ratio)", 1f,     1, 0f, usesStoich: true),   // scaled by DisplayUnits.StoichAFR
        },
        [UnitQuantity.MassFlow] = new[] {
            new UnitDef("gps", "g/s",      "g/s",        1f,              1),
            new UnitDef("lbmin","lb/min",  "lb/min",     0.13227735f,     2),
        },
        [UnitQuantity.FuelFlow] = new[] {
            new UnitDef("ccmin","cc/min",  "cc/min",     1f,              1),
            new UnitDef("lph", "L/h",      "L/h",        0.06f,           2),                              // 60/1000
            new UnitDef("galh","gal/h",    "gal/h (US)", 0.015850322f,    2),
        },
        [UnitQuantity.Displacement] = new[] {
            new UnitDef("L",   "L",        "litres",     1f,              2),
            new UnitDef("cc",  "cc",       "cc",         1000f,           0),
            new UnitDef("ci",  "ci",       "cubic inches",UnitConstants.CUBIC_INCH_PER_LITRE, 0),
        },
        [UnitQuantity.Length] = new[] {
            new UnitDef("mm",  "mm",       "mm",         1f,              1),
            new UnitDef("in",  "in",       "inches",     0.03937008f,     3),    // 1/25.4
        },
        [UnitQuantity.Inertia] = new[] {
            new UnitDef("kgm2","kg·m²",    "kg·m²",      1f,              3),
            new UnitDef("lbft2","lb·ft²",   "lb·ft²",     23.73036f,       2),
        },
    };
    /// <summary>
    /// Returns an empty list for quantities that have no table, such as None.
    /// </summary>
    public static IReadOnlyList<UnitDef> Options(UnitQuantity q)
        => _options.TryGetValue(q, out var a) ? a : System.Array.Empty<UnitDef>();

    /// <summary>
    /// When the quantity is unknown this yields default(UnitDef), with a null id.
    /// </summary>
    public static UnitDef Default(UnitQuantity q)
        => _options.TryGetValue(q, out var a) && a.Length > 0 ? a[0] : default;

    /// <summary>Returns the row for a STORED id, or the default when the id is unknown.</summary>
    public static UnitDef Find(UnitQuantity q, string id)
    {
        if (id != null && _options.TryGetValue(q, out var a))
            foreach (var u in a) if (u.id == id) return u;
        return Default(q);
    }

    /// <summary>True if THIS binary KNOWS the id for the quantity.</summary>
    public static bool Contains(UnitQuantity q, string id)
    {
        if (id == null || !_options.TryGetValue(q, out var a)) return false;
        foreach (var u in a) if (u.id == id) return true;
        return false;
    }

    // ---- METRIC/IMPERIAL PRESETS ----

    // Every quantity whose unit is a persisted display preference. The followers
    // (PressureRate, TemperatureDelta) take their leader's unit and are deliberately absent.
    public static readonly UnitQuantity[] Persisted =
    {
        UnitQuantity.PressureAbs, UnitQuantity.PressureGauge, UnitQuantity.Temperature,
        UnitQuantity.Torque, UnitQuantity.Power, UnitQuantity.Mixture,
        UnitQuantity.MassFlow, UnitQuantity.FuelFlow,
        UnitQuantity.Displacement, UnitQuantity.Length, UnitQuantity.Inertia,
    };

    /// <summary>
    /// Every Persisted quantity needs an entry here; Load builds its baseline only from Metric.
    /// </summary>
    public static readonly UnitPreset Metric = new UnitPreset
        (PRESET_METRIC, "Metric", new Dictionary<UnitQuantity, string>
        {
            [UnitQuantity.PressureAbs] = "kPa", [UnitQuantity.PressureGauge] = "bar",
            [UnitQuantity.Temperature] = "C",   [UnitQuantity.Torque] = "Nm",
            [UnitQuantity.Power] = "kW",        [UnitQuantity.Mixture] = "lambda",
            [UnitQuantity.MassFlow] = "gps",    [UnitQuantity.FuelFlow] = "ccmin",
            [UnitQuantity.Displacement] = "L",  [UnitQuantity.Length] = "mm",
            [UnitQuantity.Inertia] = "kgm2",
        });

    public static readonly UnitPreset Imperial = new UnitPreset
        (PRESET_IMPERIAL, "Imperial", new Dictionary<UnitQuantity, string>
        {
            [UnitQuantity.PressureAbs] = "psi", [UnitQuantity.PressureGauge] = "psi",
            [UnitQuantity.Temperature] = "F",   [UnitQuantity.Torque] = "lbft",
            [UnitQuantity.Power] = "hp",        [UnitQuantity.Mixture] = "afr",
            [UnitQuantity.MassFlow] = "lbmin",  [UnitQuantity.FuelFlow] = "galh",
            [UnitQuantity.Displacement] = "ci", [UnitQuantity.Length] = "in",
            [UnitQuantity.Inertia] = "lbft2",
        });

    /// <summary>
    /// MatchPreset checks these in this order, so an identical pair would always report the first.
    /// </summary>
    public static readonly UnitPreset[] Presets = { Metric, Imperial };
}
