using UnityEngine;

/// <summary>
/// Quantity axes understood by <see cref="UnitConstants"/>.
/// SI is the engine compute baseline, the active mode determines what the user sees.
/// </summary>
public enum UnitQuantity
{
    /// <summary>
    /// Every member after None gets an implicit value, so inserting a member shifts every later
    /// value.
    /// </summary>
    None = 0,

    /// <summary>Absolute pressure — kPa SI ↔ kPa / psi.</summary>
    PressureAbs,

    /// <summary>Gauge-style pressure, displayed relative to 1 atm.</summary>
    PressureGauge,

    /// <summary>Pressure rate ↔ kPa/s / psi/s.</summary>
    PressureRate,

    /// <summary>Temperature ↔ °C / °F.</summary>
    Temperature,

    /// <summary>Temperature difference ↔ °C / °F (no offset).</summary>
    TemperatureDelta,

    /// <summary>Torque ↔ N·m / lb-ft.</summary>
    Torque,

    /// <summary>Power ↔ kW (mechanical HP) / PS / hp.</summary>
    Power,

    /// <summary>Lambda ↔ AFR.</summary>
    Mixture,

    /// <summary>Mass flow ↔ kg/s / (g/s, lb/min).</summary>
    MassFlow,

    /// <summary>Fuel mass flow ↔ kg/h / cc/min.</summary>
    FuelFlow,

    /// <summary>Engine displacement ↔ L / cu in.</summary>
    Displacement,

    /// <summary>Generic length ↔ mm / inch.</summary>
    Length,

    /// <summary>Rotational inertia ↔ kg·m² / lb·ft².</summary>
    Inertia,
}

/// <summary>
/// Flags combine, for example Signed | Fine is 6.
/// </summary>
[System.Flags]
public enum UnitFormat
{
    Default  = 0,
    NoSymbol = 1 << 0,
    Signed   = 1 << 1,
    /// <summary>
    /// Fine and Coarse are separate bits, so both can be set at once.
    /// </summary>
    Fine     = 1 << 2,
    Coarse   = 1 << 3,
}
