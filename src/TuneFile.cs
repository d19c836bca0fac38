using System.Collections.Generic;

/// <summary>
/// One row in the engine-component manifest of a TuneFile: which component sat in which engine slot at the moment of a save.
/// </summary>
[System.Serializable]
public class ComponentRef
{
    public string slot;
    public string componentId;
    public string componentName;
    public string componentType;
    public string source;
}

/// <summary>
/// Player-facing tune file. Carries authorship, headline engine data and the component manifest alongside the TunePayload itself.
/// </summary>
[System.Serializable]
public class TuneFile
{
    /// <summary>
    /// Bump when the shape of this file changes so loaders can detect older files.
    /// </summary>
    public const int CURRENT_SCHEMA_VERSION = 1;

    public int    schemaVersion     = CURRENT_SCHEMA_VERSION;
    public string gameVersion       = "";
    public string displayName       = "";
    public string author            = "";
    public string description       = "";
    /// <summary>
    /// Kept as a string so the JSON serializer can store it.
    /// </summary>
    public string savedUtc          = "";

    public string engineBaseName    = "";
    /// <summary>
    /// These headline fields describe the engine at save time; nothing here checks them against the
    /// engine a tune is loaded onto.
    /// </summary>
    public float  displacementL     = 0f;
    public int    cylinders         = 0;
    public bool   isBoosted         = false;
    public float  peakPowerHp       = 0f;
    public string fuelType          = "";

    public List<ComponentRef> components = new List<ComponentRef>();

    public TunePayload tune = new TunePayload();

    public ComponentRef GetComponent(string slot)
    {
        // Null components from a hand-edited or older file return no match instead of throwing.
        if (components == null) return null;
        for (int i = 0; i < components.Count; ++i)
            if (components[i] != null && components[i].slot == slot)
                return components[i];
        return null;
    }
}
