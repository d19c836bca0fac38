/// <summary>
/// Two engine control kinds, petrol or diesel, with no other option.
/// </summary>
public enum EngineControlType
{
    Petrol,
    Diesel,
}
