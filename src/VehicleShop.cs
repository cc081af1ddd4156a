/*
 * Lets a local player browse and buy vehicles. Entering the interact action spawns a
 * VehicleShopDisplay for that player and tracks it per player; exiting closes and destroys it. Buy
 * deducts the price and unlocks the vehicle when the player can pay. Buy and Cancel both end by
 * requesting the player's exit, which then runs the display teardown in OnPlayerExited.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class VehicleShop : HawkNetworkBehaviour
{
    /// <summary>
    /// Every display spawns at this height straight up from the world origin, at (0, 5000, 0).
    /// </summary>
    private const float InstanceHeight = 5000f;

    [SerializeField]
    private ShopVehiclesCatalog catalog;

    [SerializeField]
    private VehicleShopDisplay displayPrefab;

    private Dictionary<PlayerController, VehicleShopDisplay> activeDisplays = new Dictionary<PlayerController, VehicleShopDisplay>();

    private ActionEnterExitInteract actionInteract;

    protected override void Awake()
    {
        base.Awake();
        actionInteract = GetComponent<ActionEnterExitInteract>();
        if (actionInteract)
        {
            actionInteract.onPlayerEntered += OnPlayerEntered;
            actionInteract.onPlayerExited += OnPlayerExited;
        }
    }

    private void OnPlayerEntered(PlayerController playerController)
    {
        if (playerController && playerController.IsLocal())
        {
            VehicleShopDisplay vehicleShopDisplay = Object.Instantiate(displayPrefab, Vector3.up * InstanceHeight, Quaternion.identity);
            if (vehicleShopDisplay)
            {
                // Dictionary.Add throws on a duplicate key, so a player can hold only one display
                // at a time.
                activeDisplays.Add(playerController, vehicleShopDisplay);
                vehicleShopDisplay.ShowDisplay(this, playerController);
            }
        }
    }

    private void OnPlayerExited(PlayerController playerController)
    {
        // Remote players and players with no tracked display are ignored.
        if (!playerController || !playerController.IsLocal() || !activeDisplays.TryGetValue(playerController, out var display))
        {
            return;
        }
        display.CloseDisplay(this);
        Object.Destroy(display.gameObject);
        activeDisplays.Remove(playerController);
    }

    public void Buy(ShopVehicleItem item, PlayerController playerController)
    {
        // Returns before requesting an exit when the item is null, for example before the
        // display's first vehicle has loaded.
        if (playerController == null || item == null || !playerController.IsLocal() || !playerController.HasRecievedSave())
        {
            return;
        }
        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker && !playerControllerUnlocker.IsVehicleUnlocked(item.vehicle))
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            // Free items always pass; otherwise the balance must cover the price, e.g. 300 money
            // buys a 300-priced item, leaving 0, but not a 301-priced one.
            if (playerControllerEmployment && (item.price == 0 || playerControllerEmployment.GetLocalMoney() - item.price >= 0))
            {
                playerControllerEmployment.UpdateMoney(-item.price);
                playerControllerUnlocker.UnlockVehicle(item.vehicle);
            }
        }
        // The exit is requested even when nothing was bought, e.g. the vehicle was already
        // unlocked or the player could not pay.
        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    public void Cancel(PlayerController playerController)
    {
        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    public ShopVehiclesCatalog GetCatalog()
    {
        return catalog;
    }
}
