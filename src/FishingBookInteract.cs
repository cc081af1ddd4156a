/// <summary>
/// Lets a player use this book only when the base check passes and a fishing world mission is
/// active.
/// </summary>
public class FishingBookInteract : BookInteract
{
    protected override bool IsAllowedToInteract(PlayerController playerController)
    {
        return base.IsAllowedToInteract(playerController) && UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionFishing>();
    }
}
