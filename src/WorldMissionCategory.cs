/*
 * World mission categories: None at 0, then big, small and other tasks.
 */
#region PUBLIC_API
public enum WorldMissionCategory
{
    None,
    BigTask,
    SmallTask,
    OtherStuff,
}
#endregion
