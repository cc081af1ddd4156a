/*
 * Shows the active-pet slot picker to a local player entering the interaction. Picking a slot sets
 * the active pet, and both pick and cancel ask the interaction to let the player exit.
 */
using UnityEngine;

[RequireComponent(typeof(ActionEnterExitInteract))]
public class PetActivePicker : MonoBehaviour
{
  private ActionEnterExitInteract actionInteract;
  private void Awake() {
    actionInteract = GetComponent<ActionEnterExitInteract>();
    if (actionInteract) {
      actionInteract.onPlayerEntered += OnPlayerEntered;
      actionInteract.onPlayerExited += OnPlayerExited;
    }
  }
  private void OnPlayerEntered(PlayerController playerController){
    // Only the local player gets the prompt, since it is per-player UI.
    if (playerController && playerController.IsLocal()) {
      PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
      if (playerBasedUI) {
        UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();
        if (promptCanvas) {
          UIPlayerBasedPromptPetSlotPicker petSlotPicker = promptCanvas.GetPetSlotPicker();
          if (petSlotPicker) {
            petSlotPicker.ShowPetSlotPicker(
              "Select your active pet!",
              OnSlotButtonClicked,
              OnCancelButtonClicked
            );
          }
        }
      }
    }
  }

  private void OnSlotButtonClicked(int slotIndex, UIPlayerBasedPromptPetSlotPicker ui) {
    PlayerController playerController = ui.GetPlayerController();
    if (playerController) {
      PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
      if (playerControllerPet){
        playerControllerPet.SetActivePet(slotIndex);
      }
    }
    if (actionInteract) {
      // The exit is requested even if setting the pet failed.
      actionInteract.RequestExit(ui.GetPlayerController());
    }
  }
  private void OnCancelButtonClicked(UIPlayerBasedPromptPetSlotPicker ui) {
    if (actionInteract) {
      actionInteract.RequestExit(ui.GetPlayerController());
    }
  }
  private void OnPlayerExited(PlayerController playerController) {

  }
}
