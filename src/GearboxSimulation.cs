using UnityEngine;

/// <summary>
/// Converts input torque, speed and inertia across the gearbox; gear 0 is neutral and the only
/// state where the input shaft keeps its own integrated speed.
/// </summary>
public class GearboxSimulation
{
    private Gearbox gearbox;

    //External efficiency multiplier applied to the output torque
    public float externalEfficiencyMultiplier { get; set; } = 1f;

    private float inputShaftRPM;

    public GearboxSimulation(Gearbox gearboxComponent)
    {
        gearbox = gearboxComponent;
    }

    public float CalculateOutputTorque(float inputTorque, int currentGear)
    {
        // Neutral passes no torque; the ratio is never looked up for gear 0.
        if (currentGear == 0) return 0f;

        float ratio = gearbox.GetTotalRatio(currentGear);
        float efficiency = gearbox.GetEfficiency(currentGear);

        return inputTorque * ratio * efficiency * externalEfficiencyMultiplier;
    }

    public float CalculateReflectedInertia(float dynoInertia, int currentGear)
    {
        // In neutral the dyno side is decoupled, so only the gearbox's own inertia remains.
        if (currentGear == 0) return gearbox.inertia_kgm2;

        float ratio = gearbox.GetTotalRatio(currentGear);
        // Inertia reflects by the square of the ratio: a 4:1 total ratio turns 16 kg·m² at the
        // dyno into 1 kg·m² at the input.
        float reflectedDyno = dynoInertia / (ratio * ratio);
        
        return gearbox.inertia_kgm2 + reflectedDyno;
    }

    public float CalculateOutputRPM(float inputRPM, int currentGear)
    {
        if (currentGear == 0) return 0f;

        float ratio = gearbox.GetTotalRatio(currentGear);
        // Divides by the total ratio, so a ratio of 0 for a valid gear would yield infinity.
        return inputRPM / ratio;
    }

    public float CalculateInputRPM(float outputRPM, int currentGear)
    {
        // In neutral the output speed says nothing about the input, so the integrated shaft speed
        // from UpdateInputShaft is returned instead.
        if (currentGear == 0) return inputShaftRPM;

        float ratio = gearbox.GetTotalRatio(currentGear);
        return outputRPM * ratio;
    }

    public float GetInertia()
    {
        return gearbox.inertia_kgm2;
    }

    public bool IsValidGear(int gear)
    {
        return gearbox.IsValidGear(gear);
    }

    public string GetGearName(int gear)
    {
        return gearbox.GetGearName(gear);
    }

    public float GetCurrentRatio(int gear)
    {
        return gearbox.GetTotalRatio(gear);
    }

    public float GetGearRatioOnly(int gear)
    {
        return gearbox.GetRatio(gear);
    }

    public int GetGearCount()
    {
        return gearbox.gearRatios.Length;
    }

    /// <summary>
    /// Gearbox input shaft treated as a single rotational mass with inertia gearbox.inertia_kgm2.
    /// In neutral the clutch torque and a small bearing drag are integrated to get the shaft speed;
    /// in gear the shaft speed follows the output side through the total ratio.
    /// </summary>
    public void UpdateInputShaft(float clutchTorque, int currentGear, float dynoRPM, float dt)
    {
        // Neutral/no gear: drivetrain idles slowly.
        if (currentGear == 0)
        {
            const float bearingDrag_Nm = 0.5f;
            // Drag always opposes the current spin direction; Mathf.Sign returns 1 at zero, so a
            // stopped shaft gets a small negative push that the snap below removes.
            float drag = -bearingDrag_Nm * Mathf.Sign(inputShaftRPM);
            float totalTorque = clutchTorque + drag;

            float I = gearbox.inertia_kgm2;
            float omega = inputShaftRPM * 2f * Mathf.PI / 60f;
            float alpha = totalTorque / I;
            omega += alpha * dt;
            // Integration runs in rad/s; 1000 rpm is about 104.7 rad/s, and the result is
            // converted back to rpm.
            inputShaftRPM = omega * 60f / (2f * Mathf.PI);
            // Snaps speeds under 1 rpm to zero so bearing drag does not make the shaft flip sign
            // around rest.
            if (Mathf.Abs(inputShaftRPM) < 1f) inputShaftRPM = 0f;
            return;
        }

        // In gear: input shaft is kinematically locked to output shaft (sync teeth / dog ring).
        float targetRatio = gearbox.GetTotalRatio(currentGear);
        // The shaft speed is overwritten, not integrated, so clutch torque has no effect while in
        // gear.
        inputShaftRPM = dynoRPM * targetRatio;
    }

    public float GetInputShaftRPM()
    {
        return inputShaftRPM;
    }

    public void Reset()
    {
        inputShaftRPM = 0f;
    }
}
