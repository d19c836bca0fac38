/// <summary>
/// Структурированный эффект повреждения (множители; 1 — без эффекта).
/// </summary>
public struct DamageEffects
{
    /// <summary>
    /// Every field is a multiplier where 1 means no effect. Plain default(DamageEffects) sets them
    /// to 0 instead, so use Default.
    /// </summary>
    public float frictionMultiplier;    // >1 — множитель потерь трения (заклинивание)
    public float compressionIntegrity;  // <1 — падение давления компрессии
    public float viscosityMultiplier;   // >1 — прожорство масла
    public float starterEfficiency;     // <1 — стартёр унылый
    public float intakeRestriction;     // <1 — забор душит наполнение
    public float exhaustRestriction;    // <1 — выпуск душит продувку
    public float coolingEfficiency;     // <1 — перегрев
    public float gearboxEfficiency;     // <1 — трансмиссия буксует
    public bool  engineSeized;          // мотор коченеет — refusedToStart
    public bool  limpMode;              // холостой, без набора оборотов

    public static DamageEffects Default => new DamageEffects
    {
        frictionMultiplier = 1f, compressionIntegrity = 1f, viscosityMultiplier = 1f,
        starterEfficiency = 1f, intakeRestriction = 1f, exhaustRestriction = 1f,
        coolingEfficiency = 1f, gearboxEfficiency = 1f, engineSeized = false, limpMode = false
    };
}
