/// <summary>
/// Three timing outcomes for a press: Perfect, Good or TooEarly.
/// </summary>
public enum DiscoDanceFloorPressedState
{
    Perfect,
    Good,
    TooEarly
}
