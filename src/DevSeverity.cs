/// <summary>
/// Four severity levels ordered Neutral, Ok, Warn, Bad from benign to worst.
/// </summary>
public enum DevSeverity
{
    Neutral,
    Ok,
    Warn,
    Bad,
}
