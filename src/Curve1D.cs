using System;
using UnityEngine;

/// <summary>
/// A 1D calibration curve: output vs input by straight lines between breakpoints, held flat
/// beyond the first and last one. Public fields so JsonUtility and tune assets serialize it.
/// The owners keep one instance for life: the UI writes outputs[i] in place and tune loading
/// swaps the arrays, so holders of the reference always see the live values.
/// </summary>
[Serializable]
public class Curve1D
{
    /// <summary>Breakpoints, strictly increasing.</summary>
    public float[] inputs;
    /// <summary>Value at each breakpoint; same length as inputs.</summary>
    public float[] outputs;

    public string inputLabel = "";
    /// <summary>Axis tag read by DisplayUnits.FromAxisTag ("°C", "kPa/s", "s", "RPM"...).</summary>
    public string inputUnits = "";
    public string outputLabel = "";
    public string outputUnits = "";

    public Curve1D()
    {
        inputs = new float[0];
        outputs = new float[0];
    }

    public Curve1D(float[] inputs, float[] outputs)
    {
        this.inputs = inputs ?? new float[0];
        this.outputs = outputs ?? new float[0];
    }

    /// <summary>True with at least two points and equal input/output lengths.</summary>
    public bool IsValid()
    {
        return inputs != null && outputs != null && inputs.Length >= 2 && inputs.Length == outputs.Length;
    }

    /// <summary>
    /// Piecewise-linear value at x, clamped to the end values outside the breakpoints. An empty
    /// curve gives 1 (no correction), a single point gives its value.
    /// </summary>
    public float Evaluate(float x)
    {
        int n = inputs != null && outputs != null ? Mathf.Min(inputs.Length, outputs.Length) : 0;
        if (n == 0) return 1f;
        if (n == 1 || x <= inputs[0]) return outputs[0];
        if (x >= inputs[n - 1]) return outputs[n - 1];

        for (int i = 0; i < n - 1; i++)
        {
            if (x <= inputs[i + 1])
            {
                float t = (x - inputs[i]) / (inputs[i + 1] - inputs[i]);
                return outputs[i] + (outputs[i + 1] - outputs[i]) * t;
            }
        }
        return outputs[n - 1];
    }

    /// <summary>Input axis caption, e.g. "Coolant Temp (°C)".</summary>
    public string GetInputLabel()
    {
        return Caption(inputLabel, inputUnits);
    }

    /// <summary>Output axis caption, e.g. "Warmup Enrichment" or "Idle Offset (RPM)".</summary>
    public string GetOutputLabel()
    {
        return Caption(outputLabel, outputUnits);
    }

    private static string Caption(string label, string units)
    {
        bool hasLabel = !string.IsNullOrEmpty(label);
        bool hasUnits = !string.IsNullOrEmpty(units);
        if (hasLabel && hasUnits) return $"{label} ({units})";
        if (hasLabel) return label;
        return hasUnits ? units : "";
    }

    /// <summary>
    /// Default warm-up enrichment: fuel multiplier vs coolant temperature,
    /// -40..100 °C → 2.0 … 1.0.
    /// </summary>
    public static Curve1D CreateWarmupEnrichment()
    {
        return new Curve1D(
            new[] { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f },
            new[] { 2.0f, 1.6f, 1.35f, 1.15f, 1.05f, 1.02f, 1.0f, 1.0f })
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "Warmup Enrichment", outputUnits = "" };
    }

    /// <summary>
    /// Default intake-air-temperature fuel correction: air density relative to 15 °C,
    /// 288.15 / (IAT + 273.15), from -40 to 100 °C.
    /// </summary>
    public static Curve1D CreateIATCorrection()
    {
        float[] temps = { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f };
        float[] factors = new float[temps.Length];
        for (int i = 0; i < temps.Length; i++)
        {
            factors[i] = 288.15f / (temps[i] + 273.15f);
        }
        return new Curve1D(temps, factors)
        { inputLabel = "Intake Air Temp", inputUnits = "°C", outputLabel = "IAT Correction", outputUnits = "" };
    }
}
