/*
 * Holds a tune as three keyed lists of curves, scalars and tables that serialise as plain fields,
 * with linear-search accessors used by TuneCodec. Getters return the value of the first entry
 * whose key matches exactly, and they tolerate null lists and null entries. Setters replace the
 * value of the first match or append a new entry, so a key written only through these setters
 * appears once.
 */
using System.Collections.Generic;

/// <summary>
/// Serialisable container for an engine's tune: curves, scalars and tables keyed by stable names.
///
/// Keys are stable strings declared on TuneCodec (e.g. "crank", "ve", "lambda", "spark", "boost"). A key the loader doesn't know is ignored on load.
/// </summary>
[System.Serializable]
public class TunePayload
{
    public List<NamedCurve>  curves  = new List<NamedCurve>();
    public List<NamedScalar> scalars = new List<NamedScalar>();
    public List<NamedTable>  tables  = new List<NamedTable>();

    public Curve1D GetCurve(string key)
    {
        if (curves != null)
            for (int i = 0; i < curves.Count; ++i)
                if (curves[i] != null && curves[i].key == key)
                    return curves[i].curve;
        return null;
    }

    /// <summary>
    /// A null curve is ignored, so SetCurve never stores an empty entry and never clears an
    /// existing one.
    /// </summary>
    public void SetCurve(string key, Curve1D curve)
    {
        if (curve == null) return;
        for (int i = 0; i < curves.Count; ++i)
            if (curves[i] != null && curves[i].key == key)
            {
                curves[i].curve = curve;
                return;
            }
        curves.Add(new NamedCurve { key = key, curve = curve });
    }

    /// <summary>
    /// Returns false with value 0 when the key is absent. Callers must check the result, because 0
    /// is also a legal stored value.
    /// </summary>
    public bool TryGetScalar(string key, out float value)
    {
        if (scalars != null)
            for (int i = 0; i < scalars.Count; ++i)
                if (scalars[i] != null && scalars[i].key == key)
                {
                    value = scalars[i].value;
                    return true;
                }
        value = 0f;
        return false;
    }

    public void SetScalar(string key, float value)
    {
        for (int i = 0; i < scalars.Count; ++i)
            if (scalars[i] != null && scalars[i].key == key)
            {
                scalars[i].value = value;
                return;
            }
        scalars.Add(new NamedScalar { key = key, value = value });
    }

    public LookupTable2D GetTable(string key)
    {
        if (tables != null)
            for (int i = 0; i < tables.Count; ++i)
                if (tables[i] != null && tables[i].key == key)
                    return tables[i].table;
        return null;
    }

    /// <summary>
    /// Follows the same replace-or-append rule as SetCurve; a null table leaves any existing entry
    /// in place.
    /// </summary>
    public void SetTable(string key, LookupTable2D table)
    {
        if (table == null) return;
        for (int i = 0; i < tables.Count; ++i)
            if (tables[i] != null && tables[i].key == key)
            {
                tables[i].table = table;
                return;
            }
        tables.Add(new NamedTable { key = key, table = table });
    }
}
