/// <summary>
/// Lists six comparisons: equality, inequality and the four ordering tests.
/// </summary>
public enum CommonMissionCompareRequirement
{
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanEqualTo,
    LessThan,
    LessThanEqualTo,
}
