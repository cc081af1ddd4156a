/// <summary>
/// Axis of a held UI move: None, Vertical or Horizontal.
/// </summary>
public enum UIMoveDirectionHold
{
    None,
    Vertical,
    Horizontal,
}
