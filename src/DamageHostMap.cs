/// <summary>
/// Maps damage component keys onto the damage visuals' indices: the five visual
/// hosts (block, head, intake, exhaust, gearbox, in that order) and the ten
/// health slots of <see cref="DamageSimulation.ComponentKeys"/>.
/// </summary>
public static class DamageHostMap
{
    /// <summary>The visual hosts, in the order of the damage visuals' per-host arrays.</summary>
    public static readonly string[] HostKeys = { "block", "head", "intake", "exhaust", "gearbox" };

    /// <summary>Health slot of a component key (its index in DamageSimulation.ComponentKeys), or -1.</summary>
    public static int KeyIndex(string componentKey)
    {
        var keys = DamageSimulation.ComponentKeys;
        for (int i = 0; i < keys.Length; i++)
            if (keys[i] == componentKey) return i;
        return -1;
    }

    /// <summary>
    /// Host that shows a component's failure, or -1. Internals (crankshaft, pistons) and the
    /// radiator's coolant show on the block; clutch and starter on the gearbox they bolt to.
    /// </summary>
    public static int HostIndex(string componentKey)
    {
        switch (componentKey)
        {
            case "block":
            case "crankshaft":
            case "pistons":
            case "radiator":
                return 0;
            case "head":
                return 1;
            case "intake":
                return 2;
            case "exhaust":
                return 3;
            case "gearbox":
            case "clutch":
            case "starter":
                return 4;
            default:
                return -1;
        }
    }
}
