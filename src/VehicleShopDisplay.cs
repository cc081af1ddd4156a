/*
 * A per-player showroom. ShowDisplay reveals it to one player, sorts the shop's catalog by price,
 * points that player's camera at it, opens the vehicles UI and loads the first vehicle.
 * NextVehicle and PreviousVehicle move an index that wraps around. Each change destroys the shown
 * model, spawns a non-networked copy of the chosen vehicle on the rotating pivot, freezes its
 * physics and notifies listeners. Buy and Cancel pass the current item and player on to the owning
 * VehicleShop.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVisibilityRenderer))]
public class VehicleShopDisplay : MonoBehaviour
{
    /// <summary>
    /// Degrees per second about the pivot's up axis; at 10, a full turn takes 36 seconds.
    /// </summary>
    private const float DisplayRotationSpeed = 10f;

    [SerializeField]
    private Transform vehiclePivot;

    [SerializeField]
    private CameraFocus cameraFocus;

    private PlayerController playerController;

    private VehicleShop vehicleShop;

    private PlayerVisibilityRenderer visibilityRenderer;

    private int currentIndex;

    private GameObject currentVehicle;

    private ShopVehicleItem currentItem;

    private ShopVehicleItem[] avaliableVehiclePrefabs;

    private bool bChangingIndex;

    public Action<ShopVehicleItem> onCurrentItemChanged;

    private void Awake()
    {
        visibilityRenderer = GetComponent<PlayerVisibilityRenderer>();
        if (visibilityRenderer)
        {
            // Hidden from everyone until ShowDisplay reveals it for a single player.
            visibilityRenderer.HideAll();
        }
    }

    public void ShowDisplay(VehicleShop vehicleShop, PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }
        this.vehicleShop = vehicleShop;
        this.playerController = playerController;
        if (visibilityRenderer)
        {
            visibilityRenderer.Show(playerController);
        }
        if (vehicleShop)
        {
            bool bHasCatalog = false;
            ShopVehiclesCatalog catalog = vehicleShop.GetCatalog();
            if (catalog)
            {
                avaliableVehiclePrefabs = catalog.GetPlayerVehicles();
                // Sorts ascending by price, so index 0 is the cheapest vehicle; when either item
                // is null the comparer returns -1.
                Array.Sort(avaliableVehiclePrefabs, (ShopVehicleItem lhs, ShopVehicleItem rhs) => (lhs != null && rhs != null) ? lhs.price.CompareTo(rhs.price) : (-1));
                bHasCatalog = true;
            }
            if (!bHasCatalog)
            {
                Debug.LogError(vehicleShop.gameObject.name + " has invalid vehicle data");
            }
        }
        if (playerController)
        {
            playerController.SetOwnerCameraFocus(cameraFocus, true);
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (gameplayCanvas)
                {
                    gameplayCanvas.GetShopCanvas()?.ShowVehiclesCanvas(this);
                }
            }
        }
        // Loads the first, cheapest entry; currentIndex starts at 0 on a new display.
        SetVehicleIndex(0);
    }

    public void CloseDisplay(VehicleShop vehicleShop)
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (gameplayCanvas)
                {
                    gameplayCanvas.GetShopCanvas()?.HideVehiclesCanvas(this);
                }
            }
        }
    }

    private void Update()
    {
        if (vehiclePivot)
        {
            vehiclePivot.Rotate(Vector3.up, DisplayRotationSpeed * Time.deltaTime);
        }
    }

    private void SetVehicleIndex(int index)
    {
        // Requests are ignored while a spawn is pending; the flag is cleared only inside the spawn
        // callback.
        if (bChangingIndex)
        {
            return;
        }
        bChangingIndex = true;
        if (currentVehicle)
        {
            UnityEngine.Object.Destroy(currentVehicle);
        }
        if (avaliableVehiclePrefabs != null && index >= 0 && index < avaliableVehiclePrefabs.Length)
        {
            currentItem = avaliableVehiclePrefabs[index];
            if (currentItem != null && currentItem.vehicle)
            {
                // Parenting, freezing, renaming and the onCurrentItemChanged notification all run
                // in this callback once the instance exists.
                HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(currentItem.vehicle.gameObject, delegate (HawkNetworkBehaviour x)
                {
                    bChangingIndex = false;
                    currentVehicle = x.gameObject;
                    if (currentVehicle)
                    {
                        // Parenting to the pivot makes the rotation in Update turn the model.
                        currentVehicle.transform.parent = vehiclePivot;
                        currentVehicle.transform.localPosition = Vector3.zero;
                        currentVehicle.transform.localRotation = Quaternion.identity;
                        Rigidbody[] rigidbodies = currentVehicle.GetComponentsInChildren<Rigidbody>();
                        foreach (Rigidbody rigidbody in rigidbodies)
                        {
                            // Kinematic bodies keep the showroom model from falling or being moved
                            // by physics.
                            rigidbody.isKinematic = true;
                        }
                        // Strips the "(Clone)" suffix that Unity adds to instance names.
                        currentVehicle.name = currentVehicle.name.Replace("(Clone)", "");
                    }
                    if (visibilityRenderer)
                    {
                        visibilityRenderer.Bake();
                    }
                    onCurrentItemChanged?.Invoke(currentItem);
                }, Vector3.zero, Quaternion.identity);
            }
        }
    }

    public void Buy()
    {
        if (vehicleShop)
        {
            // If no vehicle has loaded yet, currentItem is null and VehicleShop.Buy returns
            // without buying.
            vehicleShop.Buy(currentItem, playerController);
        }
    }

    public void Cancel()
    {
        if (vehicleShop)
        {
            vehicleShop.Cancel(playerController);
        }
    }

    public void NextVehicle()
    {
        if (avaliableVehiclePrefabs != null)
        {
            currentIndex++;
            // Wraps past the end back to the first entry; with 4 vehicles, index 3 goes to 0.
            if (currentIndex >= avaliableVehiclePrefabs.Length)
            {
                currentIndex = 0;
            }
            SetVehicleIndex(currentIndex);
        }
    }

    public void PreviousVehicle()
    {
        if (avaliableVehiclePrefabs != null)
        {
            currentIndex--;
            // Wraps below zero to the last entry; with 4 vehicles, 0 goes to 3. With an empty
            // array this gives -1, which SetVehicleIndex rejects.
            if (currentIndex < 0)
            {
                currentIndex = avaliableVehiclePrefabs.Length - 1;
            }
            SetVehicleIndex(currentIndex);
        }
    }

    public VehicleShop GetVehicleShop()
    {
        return vehicleShop;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }
}
