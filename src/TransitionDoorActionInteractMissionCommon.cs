/// <summary>
/// Entry needs the base isInteractable check to pass and every requirement to be met; an empty
/// array adds no restriction.
/// </summary>
public class TransitionDoorActionInteractMissionCommon : TransitionDoorActionInteract
{
  [UnityEngine.SerializeField]
  private MissionCommonComponentRequirement[] requirements;

  protected override bool IsAllowedToEnter(PlayerController playerController)
  {
    if (!base.IsAllowedToEnter(playerController))
      return false;
    foreach (MissionCommonComponentRequirement requirement in this.requirements)
    {
      if (!requirement.IsRequirementsMet())
        return false;
    }
    return true;
  }
}
