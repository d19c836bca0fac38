using System.Collections.Generic;

/// <summary>
/// Вторичные повреждения при необратимом отказе: когда source падает, подтягивает
/// stressPeak/fatigue соседей. Без мутации статичного SO.
/// </summary>
public static class DamageCascadeResolver
{
    /// <summary>
    /// A one-way link: a failure of the source adds damage to the target.
    /// </summary>
    struct CascadeRule
    {
        public string sourceKey;
        public string targetKey;
        public float  amount;
        public bool   isFatigue; // true → AddFatigue; false → AddStressPeak
        public CascadeRule(string src, string tgt, float amt, bool fatigue = false)
        {
            sourceKey = src; targetKey = tgt; amount = amt; isFatigue = fatigue;
        }
    }

    /// <summary>
    /// Links need not be symmetric (pistons to crankshaft is 0.4, the reverse is 0.2). The target's
    /// stressMultiplier is still applied to the amount.
    /// </summary>
    static readonly CascadeRule[] rules =
    {
        new CascadeRule("pistons",    "crankshaft", 0.4f),           // заклинивший поршень долбит коленвал
        new CascadeRule("pistons",    "block",      0.3f),           // и блок
        new CascadeRule("pistons",    "head",       0.2f),
        new CascadeRule("crankshaft", "block",      0.5f),           // заклинил КВ — пиковый удар в блок
        new CascadeRule("crankshaft", "pistons",    0.2f),
        new CascadeRule("head",       "radiator",   0.3f, true),     // перегретая ГБЦ перегружает радиатор
        new CascadeRule("head",       "block",      0.1f, true),
        new CascadeRule("block",      "crankshaft", 0.3f),           // пробитый блок
        new CascadeRule("block",      "head",       0.2f),
        new CascadeRule("gearbox",    "clutch",     0.2f),
        new CascadeRule("clutch",     "gearbox",    0.1f),
    };

    /// <summary>
    /// Вызвать после failed-перехода source. states — словарь componentKey → state.
    /// Возвращает список key целей, которым подтянули стресс (для лога/UI).
    /// </summary>
    public static List<string> ApplyCascade(string failedKey, Dictionary<string, ComponentDamageState> states)
    {
        // Only direct neighbours are hit. A target that fails here does not start its own cascade
        // unless the caller repeats the call.
        var applied = new List<string>();
        foreach (var r in rules)
        {
            if (r.sourceKey != failedKey) continue;
            if (!states.TryGetValue(r.targetKey, out var target)) continue;
            // A part that has already failed is skipped, so it never appears in the result.
            if (target.hasFailed) continue; // уже сломанного не додавливаем

            if (r.isFatigue) target.AddFatigue(r.amount);
            else             target.AddStressPeak(r.amount);
            applied.Add(r.targetKey);
        }
        return applied;
    }
}
