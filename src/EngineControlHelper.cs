using UnityEngine;

/// <summary>
/// Platform-agnostic host-engine readouts.
/// </summary>
public static class EngineControlHelper
{
    /// <summary>Unit label for the engine's load axis.</summary>
    public static string GetLoadAxisLabel(EngineControlType type)
    {
        switch (type)
        {
            // Petrol load is manifold pressure and diesel load is throttle position. Both the
            // label and the default axis follow this split.
            case EngineControlType.Petrol: return "MAP (kPa)";
            case EngineControlType.Diesel: return "TPS (%)";
            default: return "Load";
        }
    }

    public static string GetFuelTypeName(EngineControlType type)
    {
        switch (type)
        {
            case EngineControlType.Petrol: return "Petrol";
            case EngineControlType.Diesel: return "Diesel";
            default: return "Unknown";
        }
    }

    /// <summary>Fresh-copy reset axis for a fuel type (turbo selects boost-referenced MAP).</summary>
    public static AxisConfig GetLoadAxisConfig(EngineControlType type, bool turbo = false)
    {
        switch (type)
        {
            case EngineControlType.Petrol: return turbo ? AxisConfig.DefaultMAP_Turbo() : AxisConfig.DefaultMAP_NA();
            case EngineControlType.Diesel: return AxisConfig.DefaultTPS();
            // Unknown fuel types fall back to the naturally aspirated MAP axis, matching the
            // generic "Load" label above.
            default: return AxisConfig.DefaultMAP_NA();
        }
    }
}
