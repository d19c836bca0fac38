/// <summary>
/// What the damage state does to the running engine, as the physics, sound, smoke and visuals
/// read it. Built by DamageSimulation from part health and fluid levels each tick; a plain value
/// struct, so copies don't share state. None is the healthy engine.
/// </summary>
public struct DamageSymptoms
{
    /// <summary>0..1 head-gasket breach: compression loss, coolant into the cylinders (steam).</summary>
    public float headGasketLeak;
    /// <summary>0..1 piston-ring blow-by: compression loss, oil burnt (blue smoke).</summary>
    public float ringBlowBy;
    /// <summary>0..1 crank bearing wear: extra friction and rod knock under load.</summary>
    public float bearingWear;
    /// <summary>Unmetered air leak into the intake, m² of opening.</summary>
    public float intakeLeakArea_m2;
    /// <summary>0..0.8 share of exhaust gas escaping before the tailpipe.</summary>
    public float exhaustLeak;
    /// <summary>0..1 audible rod knock (bearing wear × load × working revs).</summary>
    public float rodKnock;
    /// <summary>0..0.5 chance that a firing event misfires.</summary>
    public float misfireProbability;
    /// <summary>0..1 clutch overheating (250..400 °C).</summary>
    public float clutchOverheat;
    /// <summary>Coolant level 0..1 (1 = full).</summary>
    public float coolantLevel;
    /// <summary>Oil level 0..1 (1 = full).</summary>
    public float oilLevel;
    /// <summary>Limp-mode rev cap in rpm; 0 means no cap.</summary>
    public float limpRevCap;
    /// <summary>Engine seized: the crank cannot turn.</summary>
    public bool seized;

    /// <summary>Healthy engine: full fluids, no leaks, no cap, not seized.</summary>
    public static DamageSymptoms None => new DamageSymptoms
    {
        coolantLevel = 1f,
        oilLevel = 1f,
    };
}
