/*
 * Two ways to split the screen, Horizontal or Vertical.
 */
#region PUBLIC_API
public enum SplitscreenMode
{
    Horizontal,
    Vertical,
}
#endregion
