using UnityEngine;

/// <summary>
/// A tune preset: a TunePayload calibration you can author as a ScriptableObject asset. Create via the Assets submenu "Engine Simulation/Default Tune".
/// </summary>
[CreateAssetMenu(fileName = "NewDefaultTune", menuName = "Engine Simulation/Default Tune", order = 2)]
public class TuneData : ScriptableObject
{
    /// <summary>
    /// Applied through TuneCodec.Apply, which leaves the live value in place for any key missing
    /// from the payload.
    /// </summary>
    [Tooltip("The calibration payload (enrichment curves + scalar params) applied when this tune is loaded.")]
    public TunePayload payload = new TunePayload();

    /// <summary>
    /// When on, only the curves and scalars in the payload are used; its VE, lambda and spark
    /// tables are replaced with generated ones.
    /// </summary>
    [Tooltip("Regenerate the VE / Lambda / Spark tables from the physics with a production-style calibration (AutoTuner.FillFactory) every time this tune is applied, instead of using the tables stored in the payload. Keeps the stock tune at the engine's rated power and in step with any physics change; Optimize All then finds the ~3-5% a real tune-only job does. Curves and scalars always come from the payload. Turn off for a hand-authored table set.")]
    public bool factoryTables = true;
}
