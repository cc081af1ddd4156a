/*
 * Wraps a seat's enter/exit interaction and its input component. It re-raises the interaction's
 * driver-changed event through its own onDriverChanged, which SeeSaw subscribes to, and exposes
 * the input and whether a driver is seated.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
[RequireComponent(typeof(PlayerSeeSawInput))]
public class SeeSawChair : MonoBehaviour
{
    public ActionEnterExitInteract.ActionEnterExitDriverChanged onDriverChanged;

    protected ActionEnterExitInteract actionInteract;

    protected PlayerSeeSawInput playerSeeSawInput;

    private void Awake()
    {
        actionInteract = GetComponent<ActionEnterExitInteract>();
        playerSeeSawInput = GetComponent<PlayerSeeSawInput>();

        actionInteract.onDriverChanged += OnDriverChanged;
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        onDriverChanged?.Invoke(actionInteract, previousDriver, currentDriver);
    }

    public PlayerSeeSawInput GetPlayerSeeSawInput()
    {
        return playerSeeSawInput;
    }

    public bool HasDriver()
    {
        // True when the interaction currently returns a driver controller.
        return actionInteract.GetDriverController();
    }
}
