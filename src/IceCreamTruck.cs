/*
 * Links the truck's driver seat to a separate shop interaction. On the server, when someone takes
 * the driver seat, everyone in the shop is evacuated and the shop becomes unusable. When the seat
 * is empty again, the shop can be used once more.
 */
using HawkNetworking;
using UnityEngine;


[DisallowMultipleComponent]
public class IceCreamTruck : MonoBehaviour
{
    [SerializeField]
    private ActionEnterExitInteract propShopActionInteract;

    private ActionEnterExitInteract vehicleActionInteract;

    private void Start()
    {
        vehicleActionInteract = GetComponent<ActionEnterExitInteract>();
        vehicleActionInteract.onDriverChanged += OnDriverChanged;
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if(HawkNetworkManager.DefaultInstance.IsServer() && propShopActionInteract)
        {
            if(currentDriver)
            {
                propShopActionInteract.EvacuateAll();
            }
            propShopActionInteract.SetInteractable(!currentDriver);
        }
    }
}
