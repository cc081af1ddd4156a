/*
 * Three poses a seat can use: Sit, Stand or Saddle.
 */
#region PUBLIC_API
public enum SeatPose
{
    Sit,
    Stand,
    Saddle,
}
#endregion
