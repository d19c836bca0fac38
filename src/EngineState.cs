/// <summary>
/// Engine snapshot kept as a value-type struct, so each assignment copies it; it holds sensor
/// readings, driver commands, rates, the lambda pair and start-up flags.
/// </summary>
public struct EngineState
{
    public float rpm;
    public float mapKPa;
    public float ectCelsius;
    public float iatCelsius;
    public float throttleCmd;
    public float driverDemand;
    public float mapRateOfChange;
    public float tpsRate;
    public float loadRate;
    public float lambdaActual;
    public float lambdaTarget;
    public bool combustionEnabled;
    public bool cranking;
    public bool engineCaught;
    public bool wallFilmCompensated;
    public float timeSinceStart;
}
