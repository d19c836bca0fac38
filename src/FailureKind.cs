/// <summary>
/// Failure outcome kinds: None, then stall, seizure, component failure or time exceeded.
/// </summary>
public enum FailureKind
{
    None,
    Stalled,
    Seized,
    ComponentFailed,
    TimeExceeded,
}
