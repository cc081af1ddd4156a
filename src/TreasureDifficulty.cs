/*
 * Three treasure difficulty levels, from Easy at 0 to Hard at 2.
 */
#region PUBLIC_API
public enum TreasureDifficulty
{
    Easy,
    Medium,
    Hard,
}
#endregion
