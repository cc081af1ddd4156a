/// <summary>
/// Two precision settings, High at zero and Low at one.
/// </summary>
public enum PhysicsPrecisionMode
{
    High,
    Low
}
