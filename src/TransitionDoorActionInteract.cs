/// <summary>
/// Interaction front end for a TransitionDoor on the same GameObject. When isInteractable allows
/// the player, it requests entry through the door. Otherwise it plays the non-interactable dialog
/// to that player alone as a simple cutscene. The interaction is hidden while the player is in a
/// cutscene. It stays offered with a dialog assigned, even when entry is refused.
/// </summary>
public class TransitionDoorActionInteract : ActionInteract
{
  [UnityEngine.SerializeField]
  private MissionDialogScriptableObject nonInteractableDialog;
  public HawkFuncBool<PlayerController> isInteractable = new HawkFuncBool<PlayerController>();

  protected override void OnInteract(PlayerController playerController)
  {
    if (this.IsAllowedToEnter(playerController))
    {
      TransitionDoor transitionDoor = this.GetComponent<TransitionDoor>();
      // Without a TransitionDoor on this GameObject, an allowed interaction does nothing.
      if (!transitionDoor)
        return;
      transitionDoor.RequestEnter(playerController);
    }
    else
    {
      if (!this.nonInteractableDialog)
        return;
      this.StartCoroutine(this.Dialog(playerController, this.nonInteractableDialog));
    }
  }

  private System.Collections.IEnumerator Dialog(
    PlayerController controller,
    MissionDialogScriptableObject dialog)
  {
    WorldMissionManager instance = UnitySingleton<WorldMissionManager>.Instance;
    System.Collections.Generic.List<PlayerController> players = new System.Collections.Generic.List<PlayerController>();
    players.Add(controller);
    // Yields the cutscene returned by PlaySimpleCutscene, with a list that holds only the
    // interacting player.
    yield return instance.PlaySimpleCutscene(this, players, null, dialog);
  }

  protected virtual bool IsAllowedToEnter(PlayerController playerController)
  {
    return this.isInteractable.Invoke(playerController);
  }

  public override bool IsAvaliableToEnter(PlayerController playerController)
  {
    if (!base.IsAvaliableToEnter(playerController) || UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
      return false;
    // With a dialog assigned the interaction is always offered, so a refused player still gets the
    // dialog.
    return this.nonInteractableDialog || this.isInteractable.Invoke(playerController);
  }
}
