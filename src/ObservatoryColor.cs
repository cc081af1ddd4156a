/// <summary>
/// Four colors valued in order, from green at zero to yellow at three.
/// </summary>
public enum ObservatoryColor
{
    Green, Red, Blue, Yellow
}
