/// <summary>A Curve1D stored under a stable key.</summary>
[System.Serializable]
public class NamedCurve
{
    /// <summary>
    /// Must match one of TuneCodec's K_ constants to be picked up on apply.
    /// </summary>
    public string key;
    public Curve1D curve;
}

/// <summary>A single float scalar (knock sensitivity, idleTarget, octane, ...).</summary>
[System.Serializable]
public class NamedScalar
{
    public string key;
    /// <summary>
    /// Flags are stored here as 1 or 0, and the limiter cut mode as its integer enum value.
    /// </summary>
    public float value;
}

/// <summary>A 2D fuel/spark/boost LUT stored under a stable key.</summary>
[System.Serializable]
public class NamedTable
{
    public string key;
    public LookupTable2D table;
}
