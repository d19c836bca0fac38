/// <summary>
/// Placement choices for an arrow: Auto or one of four fixed sides.
/// </summary>
public enum ArrowSide
{
    Auto,
    Left,
    Right,
    Above,
    Below,
}
