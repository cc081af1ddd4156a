/*
 * Client-side customization scene spawned by the shop. It shows a non-networked copy of the
 * driver's vehicle with the original's customization and an NPC dressed like the driver. It also
 * takes over camera focus, music location and interaction input, and opens the shop canvas. The UI
 * edits only the copy; Buy sends the copy's exported data to the shop, and Cancel asks the server
 * to end the session. The server's exit RPC calls StopCustomize, which undoes those changes before
 * the shop releases the instance, and customizeShop being set marks a started display.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVisibilityRenderer))]
public class VehicleCustomizeShopDisplay : MonoBehaviour
{
    [SerializeField]
    private Transform vehiclePivotTransform;
    [SerializeField]
    private CameraFocus cameraFocus;
    [SerializeField]
    private MusicManager.MusicWorldLocation worldLocation;

    /// <summary>
    /// Renders the scene only for the chosen player and is re-baked as the copy and NPC are added.
    /// </summary>
    private PlayerVisibilityRenderer visibilityRenderer;
    private VehicleCustomizeShop customizeShop;
    private PlayerController playerController;
    private PlayerVehicle orignalVehicle;
    /// <summary>
    /// Local preview copy, null until the async spawn completes; Buy, SetColour and GetColour do
    /// nothing with it missing.
    /// </summary>
    private PlayerVehicle fakeVehicle;
    /// <summary>
    /// Set by the first affordable Buy and never reset here, so each display sends at most one buy
    /// request.
    /// </summary>
    private bool bBroughtRequest;
    /// <summary>
    /// Everything stays hidden until StartCustomize shows it to the local player.
    /// </summary>
    private void Awake()
    {
        visibilityRenderer = GetComponent<PlayerVisibilityRenderer>();

        if (visibilityRenderer)
        {
            visibilityRenderer.HideAll();
        }
    }

    /// <summary>
    /// A second call is ignored once a shop is set. Music, room and visibility are switched at
    /// once, while the vehicle copy spawns asynchronously at the pivot. Input is locked with this
    /// display as lock owner, and StopCustomize releases it.
    /// </summary>
    public void StartCustomize(VehicleCustomizeShop customizeShop, PlayerController playerController, PlayerVehicle orignalVehicle)
    {
        if(this.customizeShop)
        {
            return;
        }
        this.customizeShop = customizeShop;
        this.playerController = playerController;
        this.orignalVehicle = orignalVehicle;
        UnitySingleton<MusicManager>.Instance.InsideWorldLocation(worldLocation);
        GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
        if (gameplayCamera)
        {
            gameplayCamera.DisableActiveRoom(this);
        }

        if (visibilityRenderer)
        {
            visibilityRenderer.Show(playerController);
        }

        if (orignalVehicle)
        {
            var orignalCustomize = orignalVehicle.GetVehicleCustomize();
            if (orignalCustomize)
            {
                // The callback runs when the copy exists, so the shop canvas only opens after it.
                HawkNetworking.HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(orignalVehicle.GetAssetId(), (x) =>
                {
                    fakeVehicle = x as PlayerVehicle;
                    if (fakeVehicle)
                    {
                        if(visibilityRenderer)
                        {
                            // Parenting under the renderer before Bake brings the copy into the
                            // rendered set.
                            fakeVehicle.transform.parent = visibilityRenderer.transform;
                            visibilityRenderer.Bake();
                        }
                        fakeVehicle.SetLockMovement(this, true);
                        PlayerVehicleCustomizeBase playerVehicleCustomizeBase = fakeVehicle.GetVehicleCustomize();
                        if(playerVehicleCustomizeBase)
                        {
                            // The original's data is exported when the callback runs, so the copy
                            // starts matching the real vehicle.
                            playerVehicleCustomizeBase.ImportVehicleCustomizeData(orignalCustomize.ExportVehicleCustomizeData());
                        }
                        if(orignalVehicle)
                        {
                            SpawnDriver(orignalVehicle, fakeVehicle);
                        }
                    }

                    if (playerController)
                    {
                        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
                        if(playerBasedUI)
                        {
                            UIPlayerBasedGameplayCanvas uiPlayerBasedGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                            if(uiPlayerBasedGameplayCanvas)
                            {
                                UIPlayerBasedGameplayShopCanvas shopCanvas = uiPlayerBasedGameplayCanvas.GetShopCanvas();
                                if(shopCanvas)
                                {
                                    shopCanvas.ShowVehicleCustomizeCanvas(this);
                                }
                            }
                        }
                    }
                }, vehiclePivotTransform.position, vehiclePivotTransform.rotation);
            }

        }

        if (playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                playerControllerInteractor.SetInteratorInputEnabled(false);
                playerControllerInteractor.LockInputEnabled(this);
            }
            playerController.SetOwnerCameraFocus(cameraFocus, true);
        }
    }

    /// <summary>
    /// Seats an NPC in seat 0 of the copy, using the seat's animation and the real driver's
    /// clothes. Each step is skipped when a piece is missing, and the re-bake at the end covers the
    /// new NPC.
    /// </summary>
    private void SpawnDriver(PlayerVehicle orignalVehicle, PlayerVehicle fakeVehicle)
    {
        ActionEnterExitInteract orignalInteract = orignalVehicle.GetActionEnterExitInteract();
        ActionEnterExitInteract fakeInteract = fakeVehicle.GetActionEnterExitInteract();

        var npcPlayerVehiclePrefab = UnitySingleton<PersistentContentManager>.Instance.GetDefaultPlayerNPCVehiclePrefab();
        if (npcPlayerVehiclePrefab)
        {
            VehicleInfo vehicleInfo = orignalInteract.GetVehicleInfo();
            if (vehicleInfo != null)
            {
                PlayerController driverController = vehicleInfo.GetDriverController();
                if (driverController)
                {
                    PlayerCharacter character = driverController.GetPlayerCharacter();
                    if (character)
                    {
                        CharacterCustomize oldCharCustomize = character.GetPlayerCharacterCustomize();
                        if (oldCharCustomize)
                        {
                            PlayerSeat targetSeat = fakeInteract.GetSeat(0);
                            PlayerNPCVehicle vehicleNPC = Instantiate(npcPlayerVehiclePrefab, targetSeat.transform);
                            if (vehicleNPC)
                            {
                                vehicleNPC.PlaceOnSeat(targetSeat);
                                PlayerNPCController npcController = vehicleNPC.GetComponent<PlayerNPCController>();
                                if (npcController)
                                {
                                    NPCAnimation animation = new NPCAnimation();
                                    animation.Set(targetSeat);
                                    npcController.SetAnimation(animation, true, false);
                                }
                                CharacterCustomize targetCustomize = vehicleNPC.GetComponent<CharacterCustomize>();
                                if(targetCustomize)
                                {
                                    targetCustomize.SetClothesData(oldCharCustomize.GetClothesData());
                                }
                            }
                        }
                    }
                }
            }
        }

        if(visibilityRenderer)
        {
            visibilityRenderer.Bake();
        }
    }

    /// <summary>
    /// Ignored if never started. It undoes StartCustomize: music location, copy, room, input lock,
    /// camera focus and the shop canvas. The instance itself is released by the shop.
    /// </summary>
    public void StopCustomize(VehicleCustomizeShop vehicleCustomizeShop, PlayerController playerController, PlayerVehicle playerVehicle)
    {
        if(!customizeShop)
        {
            return;
        }
        if(UnitySingleton<MusicManager>.InstanceExists)
        {
            UnitySingleton<MusicManager>.Instance.OutsideWorldLocation(worldLocation);
        }
        if (fakeVehicle)
        {
            Destroy(fakeVehicle.gameObject);
        }
        if (playerController)
        {
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if(gameplayCamera)
            {
                gameplayCamera.EnableActiveRoom(this);
            }
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if(playerControllerInteractor)
            {
                playerControllerInteractor.UnlockInputEnabled(this);
                playerControllerInteractor.SetInteratorInputEnabled(true);
            }
            playerController.SetOwnerCameraFocusPrevious();
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas uiPlayerBasedGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (uiPlayerBasedGameplayCanvas)
                {
                    UIPlayerBasedGameplayShopCanvas shopCanvas = uiPlayerBasedGameplayCanvas.GetShopCanvas();
                    if (shopCanvas)
                    {
                        shopCanvas.HideVehicleCustomizeCanvas(this);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Needs a started display, a spawned copy and enough money. The buy request sends the copy's
    /// data, and the unlock data and local money are updated at once alongside it. Otherwise a
    /// prompt is shown.
    /// </summary>
    public void Buy(PlayerController playerController)
    {
        if (customizeShop)
        {
            if(fakeVehicle)
            {
                if (CanAfford(playerController))
                {
                    if (bBroughtRequest) return;
                    bBroughtRequest = true;
                    var playerVehicleCustomizeShop = fakeVehicle.GetVehicleCustomize();
                    if (playerVehicleCustomizeShop)
                    {
                        VehicleCustomizeDataBase vehicleCustomizeData = playerVehicleCustomizeShop.ExportVehicleCustomizeData();
                        if (vehicleCustomizeData != null)
                        {
                            customizeShop.RequestBuy(playerController, vehicleCustomizeData);
                        }
                    }
                    PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
                    if(playerControllerUnlocker)
                    {
                        playerControllerUnlocker.UpdateVehicleCustomizeData(fakeVehicle);
                    }
                    PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
                    if(playerControllerEmployment)
                    {
                        playerControllerEmployment.UpdateMoney(-GetCost());
                    }
                }
                else
                {
                    playerController.GetPlayerBasedUI().GetUIPromptCanvas().ShowPrompt("Not enough money", "You do not have enough money to purchase this", new PromptButtonAction("Ok", null));
                }
            }
        }
    }

    public void Cancel(PlayerController playerController)
    {
        if(customizeShop)
        {
            customizeShop.RequestCancel(playerController);
        }
    }

    /// <summary>
    /// Money equal to the cost is enough. Example: 60 money and cost 50 gives 10, so true; 49 gives
    /// -1, so false.
    /// </summary>
    public bool CanAfford(PlayerController playerController)
    {
        if(!playerController)
        {
            return false;
        }
        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        return playerControllerEmployment && playerControllerEmployment.GetLocalMoney() - customizeShop.GetCost() >= 0;
    }

    /// <summary>
    /// Returns 0 before a shop is attached.
    /// </summary>
    public int GetCost()
    {
        if(!customizeShop)
        {
            return 0;
        }
        return customizeShop.GetCost();
    }

    /// <summary>
    /// Only colour-type customizers are changed, and only on the copy; the real vehicle changes
    /// when Buy's data is applied by the server.
    /// </summary>
    public void SetColour(Color color)
    {
        if(fakeVehicle)
        {
            PlayerVehicleCustomizeColour vehicleCustomizeColour = fakeVehicle.GetVehicleCustomize() as PlayerVehicleCustomizeColour;
            if(vehicleCustomizeColour)
            {
                vehicleCustomizeColour.SetPrimaryColour(color, true);
            }
        }
    }

    /// <summary>
    /// White is the fallback when there is no copy or it is not colour-customizable.
    /// </summary>
    public Color GetColour()
    {
        if(fakeVehicle)
        {
            PlayerVehicleCustomizeColour vehicleCustomizeColour = fakeVehicle.GetVehicleCustomize() as PlayerVehicleCustomizeColour;
            if (vehicleCustomizeColour)
            {
                return vehicleCustomizeColour.GetPrimaryColour();
            }
        }
        return Color.white;
    }

    /// <summary>
    /// The cube is raised half a unit so its base sits on the pivot.
    /// </summary>
    private void OnDrawGizmos()
    {
        if(vehiclePivotTransform)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireCube(vehiclePivotTransform.position + (Vector3.up * 0.5f), Vector3.one);
        }
    }
}
