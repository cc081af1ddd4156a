#region PUBLIC_API
/// <summary>
/// Two things the machine crushes, Rock at 0 and Ghost at 1.
/// </summary>
public enum RockMachineCrush
{
    Rock,
    Ghost,
}
#endregion
