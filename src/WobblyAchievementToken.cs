/*
 * Bundles a player controller, an achievement and an unlock flag named bUnlock.
 */
#region PUBLIC_API
public struct WobblyAchievementToken
{
    public PlayerController playerController;
    public bool bUnlock;
    public WobblyAchievement achievement;
}
#endregion
