using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The user-unit layer for the dashboard.
///
/// The unit is DISPLAY STATE only. It never changes what is stored. Every value that
/// enters or leaves this class in canonical form is in the canonical unit of its quantity.
/// The live unit is carried on UnitDef.scale/offset and applied at the formatter.
/// </summary>
public static class DisplayUnits
{
    static float _stoichAFR = 14.7f;

    /// <summary>Raised after any unit change.</summary>
    public static event Action Changed;

    /// <summary>Increments on every change. Cheap idempotency check for panel caches.</summary>
    public static int Revision { get; private set; }

    /// <summary>
    /// Gasoline stoichiometric AFR, used ONLY when the Mixture = AFR unit is active.
    /// Values of 1 or less fall back to 14.7.
    /// </summary>
    public static float StoichAFR
    {
        get { return _stoichAFR; }
        set
        {
            // Values of 1 or less fall back to 14.7 rather than being stored, so a later divide by
            // the scale never meets a zero or a sign flip.
            float v = (value > 1f) ? value : 14.7f;
            if (Mathf.Approximately(v, _stoichAFR)) return;
            _stoichAFR = v;
            // Subscribers are notified only while AFR is the shown mixture unit; under lambda the
            // ratio changes nothing on screen, so Revision stays put.
            if (Current(UnitQuantity.Mixture).usesStoich) NotifyChanged();
        }
    }

    // ---------------------------------------------------------------- active state

    /// <summary>The active unit for a quantity. Always valid.</summary>
    public static UnitDef Current(UnitQuantity q)
    {
        // None has no row; default has a null id, so CurrentId and Symbol fall back to "".
        if (q == UnitQuantity.None) return default;
        return UnitCatalog.Find(q, UnitPreferences.GetUnitId(q));
    }

    /// <summary>The active unit id.</summary>
    public static string CurrentId(UnitQuantity q) => Current(q).id ?? "";

    public static string Symbol(UnitQuantity q) => Current(q).symbol ?? "";

    /// <summary>"Boost (psi)" from a canonical name. Returns just the name when the unit
    /// has no symbol.</summary>
    public static string Label(string name, UnitQuantity q)
    {
        string s = Symbol(q);
        return string.IsNullOrEmpty(s) ? name : name + " (" + s + ")";
    }

    // ---------------------------------------------------------------- converters

    static float EffectiveScale(in UnitDef u)
    {
        if (!u.IsValid) return 1f;
        // AFR is lambda times the stoichiometric ratio, so with 14.7, lambda 1.00 shows as 14.7
        // and 0.85 shows as about 12.5.
        return u.usesStoich ? u.scale * _stoichAFR : u.scale;
    }

    /// <summary>canonical → display.</summary>
    public static float ToDisplay(UnitQuantity q, float canonical)
    {
        if (q == UnitQuantity.None) return canonical;
        UnitDef u = Current(q);
        return canonical * EffectiveScale(u) + u.offset;
    }

    /// <summary>display → canonical.</summary>
    public static float FromDisplay(UnitQuantity q, float shown)
    {
        if (q == UnitQuantity.None) return shown;
        UnitDef u = Current(q);
        // Exact inverse of ToDisplay: 90 °F gives (90 - 32) / 1.8 = 32.2 °C.
        return (shown - u.offset) / EffectiveScale(u);
    }

    /// <summary>
    /// Scale only, no offset — for DELTAS (ΔT, step sizes, error scales). Applying an
    /// offset unit's zero shift to a difference would move it, so deltas use this instead.
    /// </summary>
    public static float DeltaToDisplay(UnitQuantity q, float canonicalDelta)
        => q == UnitQuantity.None ? canonicalDelta : canonicalDelta * EffectiveScale(Current(q));

    /// <summary>
    /// Inverse of DeltaToDisplay: a 9 °F difference gives 5 °C of change, with no 32 subtracted.
    /// </summary>
    public static float DeltaFromDisplay(UnitQuantity q, float shownDelta)
        => q == UnitQuantity.None ? shownDelta : shownDelta / EffectiveScale(Current(q));

    // ---------------------------------------------------------------- formatting

    public static int Decimals(UnitQuantity q, UnitFormat flags = UnitFormat.Default)
    {
        // None gets 1 decimal. Fine and Coarse each move it by one and can cancel; the result is
        // clamped at 0.
        int d = (q == UnitQuantity.None) ? 1 : Current(q).decimals;
        if ((flags & UnitFormat.Fine) != 0) d += 1;
        if ((flags & UnitFormat.Coarse) != 0) d -= 1;
        return Mathf.Max(0, d);
    }

    /// <summary>"14.7 psia" / "213 kPa" — number, a space, then the symbol; a degree
    /// symbol attaches directly ("90°C").</summary>
    public static string Format(UnitQuantity q, float canonical, UnitFormat flags = UnitFormat.Default)
    {
        string num = FormatNumber(ToDisplay(q, canonical), Decimals(q, flags), (flags & UnitFormat.Signed) != 0);
        return (flags & UnitFormat.NoSymbol) != 0 ? num : AppendSymbol(num, Symbol(q));
    }

    /// <summary>Per-CALL unit — for a consumer that pins its unit for a whole batch rather
    /// than reading the global preference.</summary>
    public static string FormatAs(UnitQuantity q, string unitId, float canonical,
                                   UnitFormat flags = UnitFormat.Default)
    {
        // Find falls back to the quantity's default for an unknown id, so a stale pinned id still
        // formats, in the canonical unit.
        UnitDef u = UnitCatalog.Find(q, unitId);
        float shown = canonical * EffectiveScale(u) + u.offset;
        int d = u.decimals;
        if ((flags & UnitFormat.Fine) != 0) d += 1;
        if ((flags & UnitFormat.Coarse) != 0) d -= 1;
        string num = FormatNumber(shown, Mathf.Max(0, d), (flags & UnitFormat.Signed) != 0);
        return (flags & UnitFormat.NoSymbol) == 0 ? AppendSymbol(num, u.symbol) : num;
    }

    /// <summary>Format an ALREADY-CONVERTED value with the active unit's symbol. The caller
    /// owns the conversion; DisplayUnits owns the symbol.</summary>
    public static string FormatShown(UnitQuantity q, float shown, int decimals,
                                     bool withSymbol = true)
    {
        string num = FormatNumber(shown, decimals, false);
        return withSymbol ? AppendSymbol(num, Symbol(q)) : num;
    }

    static string AppendSymbol(string num, string symbol)
    {
        if (string.IsNullOrEmpty(symbol)) return num;
        // Only a symbol starting with a degree sign is attached with no space: "90°F", but "213
        // kPa".
        return symbol[0] == '°' ? num + symbol : num + " " + symbol;
    }

    /// <summary>Unit-free number, InvariantCulture, midpoint rounding away from zero.</summary>
    public static string FormatNumber(float v, int decimals, bool signed = false)
    {
        decimals = Mathf.Max(0, decimals);
        // Rounding happens in double at the target precision, so 0.125 at 2 decimals gives 0.13,
        // not banker's 0.12.
        double r = Math.Round(v, decimals, MidpointRounding.AwayFromZero);
        // Assigning a literal positive zero clears the negative sign that rounding a small
        // negative value, such as -0.04 to 0 decimals, leaves behind.
        if (r == 0.0) r = 0.0;   // -0.0 == 0.0, but the printer emits "-0"
        string s = r.ToString("F" + decimals, CultureInfo.InvariantCulture);
        // Signed adds "+" to zero too, so a zero delta reads "+0".
        return (signed && r >= 0.0) ? "+" + s : s;
    }

    /// <summary>Parse user text (accepts ',' as the decimal separator when there is no '.',
    /// strips this unit's own trailing symbol) to canonical. Returns false on garbage.</summary>
    public static bool TryParse(UnitQuantity q, string text, out float canonical)
    {
        canonical = 0f;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string s = text.Trim();
        string sym = Symbol(q);
        // Matching ignores case, so "14.7 PSIA" also loses its symbol. Only the active unit's
        // symbol is removed; any other unit text makes the parse fail.
        if (!string.IsNullOrEmpty(sym) && s.EndsWith(sym, StringComparison.OrdinalIgnoreCase))
            s = s.Substring(0, s.Length - sym.Length).Trim();

        // A comma counts as a decimal point only when there is no '.'. "1,5" parses as 1.5, but in
        // "1,234.5" the comma stays and invariant parsing reads it as a group separator.
        if (s.IndexOf('.') < 0) s = s.Replace(',', '.');

        if (!(float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture,
                             out float shown)))
            return false;
        // Typed text is always taken to be in the active unit and turned back into canonical
        // through the offset formula.
        canonical = FromDisplay(q, shown);
        return true;
    }

    // ---------------------------------------------------------------- click-step

    /// <summary>
    /// Round a canonical click-step to a 1-2-5 × 10^n on the DISPLAYED scale, returned in
    /// display units.
    /// </summary>
    public static float DisplayStep(UnitQuantity q, float canonicalStep)
    {
        float shown = q == UnitQuantity.None ? canonicalStep
                                             : Mathf.Abs(DeltaToDisplay(q, canonicalStep));
        // A zero, negative, NaN or infinite step cannot be put on a log grid, so the canonical
        // magnitude comes back unchanged.
        if (shown <= 0f || float.IsNaN(shown) || float.IsInfinity(shown)) return Mathf.Abs(canonicalStep);
        // exp is the power of ten at or below shown: 0.29 gives exp 0.1 and norm 2.9, which snaps
        // to 2, so the step is 0.2.
        float exp = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(shown)));
        // The 1.0001 factor keeps a value like 4.99999 caused by float error from dropping to the
        // 2 bucket instead of 5.
        float norm = shown / exp * 1.0001f;              // uniform epsilon
        return ((norm >= 5f) ? 5f : (norm >= 2f) ? 2f : 1f) * exp;
    }

    /// <summary>One click in `dir` (±1) through an input. An on-grid value moves one whole
    /// step; an off-grid value snaps to the next grid line in that direction.
    /// </summary>
    public static float Nudge(UnitQuantity q, float canonical, int dir, float canonicalStep = 1f)
    {
        if (dir == 0) return canonical;
        if (q == UnitQuantity.None) return canonical + Mathf.Sign(dir) * canonicalStep;
        float step = DisplayStep(q, canonicalStep);
        float shown = ToDisplay(q, canonical);
        // The grid is laid out in display units, so °F inputs step on whole °F values rather than
        // on converted °C steps.
        float anchor = Mathf.Round(shown / step) * step;   // nearest grid line
        float target;
        // On the grid (within tolerance): a whole step from the anchor.
        if (Mathf.Abs(shown - anchor) <= step * 1e-3f) target = anchor + Mathf.Sign(dir) * step;
        else target = dir > 0 ? Mathf.Ceil(shown / step) * step : Mathf.Floor(shown / step) * step;
        // The target is converted back through the full offset formula, so the stored value lands
        // exactly on a displayed grid line.
        return FromDisplay(q, target);
    }

    // ---------------------------------------------------------------- axis classification

    /// <summary>
    /// The ONE mapping from an axis's declared units string to a quantity.
    /// </summary>
    public static UnitQuantity FromAxisTag(string units)
    {
        if (string.IsNullOrEmpty(units)) return UnitQuantity.None;
        // Only these exact strings are recognised after trimming; anything else is None and passes
        // through unconverted.
        switch (units.Trim())
        {
            case "kPa": return UnitQuantity.PressureAbs;
            case "kPa/s": return UnitQuantity.PressureRate;
            case "°C":
            case "C": return UnitQuantity.Temperature;
            case "Nm": return UnitQuantity.Torque;
            case "kW": return UnitQuantity.Power;
            default: return UnitQuantity.None;    // "%", "ms", "RPM" — numeric, already in display form
        }
    }

    /// <summary>Bump revision and notify subscribers.</summary>
    internal static void NotifyChanged() { Revision++; Changed?.Invoke(); }

    /// <summary>
    /// SubsystemRegistration runs before scene load on each play start, so statics are reset even
    /// when domain reload is off.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Changed = null;
        Revision = 0;
        _stoichAFR = 14.7f;
    }
}
