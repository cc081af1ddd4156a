/// <summary>
/// Holiday modes, with None at 0 kept apart from Normal at 1.
/// </summary>
public enum WobblyHoliday
{
    None,
    Normal,
    Christmas,
}
